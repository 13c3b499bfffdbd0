/*
 * Gives .NET Framework 4.8 the string, stream, HTTP content and socket overloads that later
 * runtimes have, so shared code can call them unchanged. Memory-based overloads unwrap their
 * buffer into an array segment and call the older array-based APIs. Until adds cancellation to
 * calls that ignore or lack a token by racing the operation against the token. On cancellation it
 * stops waiting, but the operation itself may keep running.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaVia.Core.Compat
{
    /// <summary>
    /// Compatibility members for .NET Framework 4.8, whose reference assemblies
    /// do not provide these later BCL helpers directly.
    /// </summary>
    public static class NetFrameworkExtensions
    {
        public static bool Contains(this string text, char value)
            => text.IndexOf(value) >= 0;

        public static bool Contains(this string text, string value, StringComparison comparison)
            => text.IndexOf(value, comparison) >= 0;

        /// <summary>
        /// Returns false for an empty string instead of indexing past its start.
        /// </summary>
        public static bool EndsWith(this string text, char value)
            => text.Length > 0 && text[text.Length - 1] == value;

        public static async ValueTask<int> ReadAsync(
            this Stream stream,
            Memory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            var segment = Segment(buffer);
            // The stream also gets the token, but Until makes sure the wait ends on cancellation
            // even if the stream ignores it.
            return await Until(stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken), cancellationToken);
        }

        public static async ValueTask WriteAsync(
            this Stream stream,
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            var segment = Segment(buffer);
            await Until(stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// HttpContent.ReadAsStreamAsync takes no token here, so cancellation only abandons the
        /// wait.
        /// </summary>
        public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken cancellationToken)
            => Until(content.ReadAsStreamAsync(), cancellationToken);

        public static async Task<TcpClient> AcceptTcpClientAsync(
            this TcpListener listener,
            CancellationToken cancellationToken)
        {
            // Stopping the listener on cancellation is what breaks the pending accept. The
            // listener stays stopped afterwards.
            using var registration = cancellationToken.Register(listener.Stop);
            try
            {
                // Once cancellation stops the listener, the accept faults with
                // ObjectDisposedException or SocketException, which the filter converts to
                // OperationCanceledException. The same exceptions without cancellation pass
                // through unchanged.
                return await listener.AcceptTcpClientAsync();
            }
            catch (Exception exception) when (exception is ObjectDisposedException or SocketException && cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        public static ValueTask<int> ReceiveAsync(
            this Socket socket,
            Memory<byte> buffer,
            CancellationToken cancellationToken = default)
            => ReceiveAsync(socket, buffer, SocketFlags.None, cancellationToken);

        public static async ValueTask<int> ReceiveAsync(
            this Socket socket,
            Memory<byte> buffer,
            SocketFlags flags,
            CancellationToken cancellationToken)
        {
            var segment = Segment(buffer);
            // The socket call receives no token, so after cancellation the receive can still
            // complete later and write into the caller's buffer.
            return await Until(socket.ReceiveAsync(segment, flags), cancellationToken);
        }

        public static async ValueTask<SocketReceiveFromResult> ReceiveFromAsync(
            this Socket socket,
            Memory<byte> buffer,
            SocketFlags flags,
            System.Net.EndPoint remote,
            CancellationToken cancellationToken)
        {
            var segment = Segment(buffer);
            return await Until(socket.ReceiveFromAsync(segment, flags, remote), cancellationToken);
        }

        public static async ValueTask<int> SendAsync(
            this Socket socket,
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken)
        {
            var segment = Segment(buffer);
            return await Until(socket.SendAsync(segment, SocketFlags.None), cancellationToken);
        }

        public static async ValueTask<int> SendToAsync(
            this Socket socket,
            ReadOnlyMemory<byte> buffer,
            SocketFlags flags,
            System.Net.EndPoint remote,
            CancellationToken cancellationToken)
        {
            var segment = Segment(buffer);
            return await Until(socket.SendToAsync(segment, flags, remote), cancellationToken);
        }

        /// <summary>
        /// Writes only need the bytes, so a buffer not backed by an array is copied into a new one.
        /// </summary>
        private static ArraySegment<byte> Segment(ReadOnlyMemory<byte> memory)
            => MemoryMarshal.TryGetArray(memory, out var segment)
                ? segment
                : new ArraySegment<byte>(memory.ToArray());

        /// <summary>
        /// Reads must land in the caller's memory, and a copy would lose the received data. A
        /// buffer not backed by an array is therefore rejected.
        /// </summary>
        private static ArraySegment<byte> Segment(Memory<byte> memory)
            => MemoryMarshal.TryGetArray<byte>(memory, out var segment)
                ? segment
                : throw new ArgumentException("The buffer must be an array.", nameof(memory));

        internal static async Task<T> Until<T>(Task<T> operation, CancellationToken cancellationToken)
        {
            // Skips the race when the token can never fire or the work is already done, avoiding
            // the allocation and registration.
            if (!cancellationToken.CanBeCanceled || operation.IsCompleted)
            {
                return await operation;
            }

            // Continuations run asynchronously so the thread calling Cancel does not run the
            // awaiting code inline.
            var abandoned = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = cancellationToken.Register(static state =>
                ((TaskCompletionSource<bool>)state!).TrySetResult(true), abandoned);

            // WhenAny itself does not throw. Whichever task finishes first decides whether the
            // result is awaited or the wait is abandoned.
            var winner = await Task.WhenAny(operation, abandoned.Task);
            if (winner == operation)
            {
                return await operation;
            }

            // The abandoned task is only completed by the registration, so reaching here means
            // cancellation was requested and the next line throws. Forget first attaches a
            // continuation so a later fault is not left unobserved.
            Forget(operation);
            cancellationToken.ThrowIfCancellationRequested();
            return await operation;
        }

        /// <summary>
        /// Runs only if the task faults. Reading Exception marks that fault as observed.
        /// </summary>
        private static void Forget(Task operation)
            => operation.ContinueWith(
                static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

        /// <summary>
        /// Same race as the generic overload, for operations without a result.
        /// </summary>
        internal static async Task Until(Task operation, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || operation.IsCompleted)
            {
                await operation;
                return;
            }

            var abandoned = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = cancellationToken.Register(static state =>
                ((TaskCompletionSource<bool>)state!).TrySetResult(true), abandoned);

            var winner = await Task.WhenAny(operation, abandoned.Task);
            if (winner == operation)
            {
                await operation;
                return;
            }

            Forget(operation);
            cancellationToken.ThrowIfCancellationRequested();
            await operation;
        }
    }
}
