using System.Diagnostics;
using System.Text;

namespace DorvaVia.Client.Compat;

// Task.WaitAsync(TimeSpan) arrived with .NET 6.
public static class TaskCompat
{
    /// <summary>Waits for the task at most the given time; throws TimeoutException after that.</summary>
    public static async Task WaitAsync(this Task task, TimeSpan timeout)
    {
        using var delay = new CancellationTokenSource();
        if (await Task.WhenAny(task, Task.Delay(timeout, delay.Token)).ConfigureAwait(false) != task)
            throw new TimeoutException();
        delay.Cancel();
        await task.ConfigureAwait(false);
    }
}

// CollectionExtensions.GetValueOrDefault is not on .NET Framework.
public static class DictionaryCompat
{
    public static TValue? GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        => dictionary.TryGetValue(key, out var value) ? value : default;

    public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
        => dictionary.TryGetValue(key, out var value) ? value : fallback;
}

// string.Split(char, StringSplitOptions) is not on .NET Framework.
public static class StringCompat
{
    public static string[] Split(this string text, char separator, StringSplitOptions options)
        => text.Split(new[] { separator }, options);
}

// Enumerable.MaxBy arrived with .NET 6.
public static class EnumerableCompat
{
    /// <summary>The first item with the largest key, or the default when there are none.</summary>
    public static TSource? MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> key)
    {
        var comparer = Comparer<TKey>.Default;
        using var items = source.GetEnumerator();
        if (!items.MoveNext()) return default;
        var best = items.Current;
        var bestKey = key(best);
        while (items.MoveNext())
        {
            var next = key(items.Current);
            if (comparer.Compare(next, bestKey) > 0) (best, bestKey) = (items.Current, next);
        }
        return best;
    }
}

// ProcessStartInfo.ArgumentList is not on .NET Framework: the arguments are quoted into one line.
public static class ProcessArguments
{
    public static void AddAll(ProcessStartInfo info, IEnumerable<string> arguments)
    {
        var line = new StringBuilder(info.Arguments);
        foreach (var argument in arguments)
        {
            if (line.Length > 0) line.Append(' ');
            Append(line, argument);
        }
        info.Arguments = line.ToString();
    }

    // The rules CommandLineToArgvW and the MSVC runtime read a command line by.
    private static void Append(StringBuilder line, string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
        {
            line.Append(argument);
            return;
        }
        line.Append('"');
        for (var i = 0; ; i++)
        {
            var slashes = 0;
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            if (i == argument.Length) { line.Append('\\', slashes * 2); break; }
            if (argument[i] == '"') line.Append('\\', slashes * 2 + 1).Append('"');
            else line.Append('\\', slashes).Append(argument[i]);
        }
        line.Append('"');
    }
}
