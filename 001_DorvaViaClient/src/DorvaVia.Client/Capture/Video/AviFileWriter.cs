/*
 * Writes an MJPEG AVI file in a single pass. The constructor writes the RIFF and hdrl headers with
 * zeros in place of sizes and counts, then opens the movi list. Write and PumpAudio append chunks,
 * and each chunk is also recorded in an in-memory index. Finish pads the video up to the end time,
 * appends the idx1 index and seeks back to fill in the zeros, so the file is complete only after
 * Finish; Dispose on its own closes the file with those fields still zero. Write times must not go
 * backwards, because a frame whose slot has already passed is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DorvaVia.Client.Capture.Audio;

namespace DorvaVia.Client.Capture.Video
{
    // A dependency-free MJPEG .avi file writer. Video chunks are JPEGs (MJPG); optional audio chunks are PCM.
    // Frames the clock skipped are padded with empty `00dc` chunks; the header is backpatched on finish.
    internal sealed class AviFileWriter : IVideoFileWriter
    {
        private const long Second = 10000000L;
        private const int JpegQuality = 70;

        private readonly FileStream _file;
        private readonly BinaryWriter _out;
        private readonly int _width;
        private readonly int _height;
        private readonly int _fps;
        private readonly long _moviStart;
        /// <summary>
        /// One entry per chunk: whether it is audio, its offset from the movi fourcc, and its
        /// unpadded byte count. Finish writes these out as idx1.
        /// </summary>
        private readonly List<Tuple<bool, uint, uint>> _index = new List<Tuple<bool, uint, uint>>();
        private readonly RecordingAudio _audio;
        private readonly long _segmentStart;
        private readonly long _startSample;
        private readonly long _audioLengthPosition;
        private readonly byte[] _pcm;
        private long _audioSamples;
        /// <summary>
        /// Index of the next video frame slot; at Finish this becomes the frame count written into
        /// the headers.
        /// </summary>
        private long _nextFrame;
        /// <summary>
        /// Largest chunk written so far, later stored as the suggested buffer size of the file and
        /// of the video stream.
        /// </summary>
        private uint _maxChunk;
        private bool _finished;

        public string Path { get; }
        public long BytesWritten { get { return _file.Length; } }

        public AviFileWriter(string path, int width, int height, int fps,
            RecordingAudio audio = null, long segmentStart = 0)
        {
            Path = path;
            _width = width;
            _height = height;
            _fps = fps;
            _audio = audio;
            _segmentStart = segmentStart;
            // Audio samples are numbered along the capture's sample line, so this segment begins
            // at the sample that matches its start time.
            _startSample = audio == null ? 0 : audio.SampleAt(segmentStart);
            // This must be allocated before WriteHeader runs, because WriteHeader writes its
            // length as the audio buffer size; 22050 bytes hold 11025 16-bit samples per chunk.
            if (audio != null) _pcm = new byte[22050];
            // CreateNew throws rather than overwrite an existing file; ReadWrite is needed because
            // Finish seeks back into the header.
            _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
            _out = new BinaryWriter(_file);
            try
            {
                _audioLengthPosition = WriteHeader(width, height, fps, audio != null);
                Four("LIST"); _out.Write((uint)0); Four("movi");
                // This is the position of the movi fourcc; idx1 offsets and the movi list size are
                // both measured from it.
                _moviStart = _file.Position - 4;
            }
            catch
            {
                // Disposing the BinaryWriter also closes the stream before the exception
                // propagates.
                _out.Dispose(); throw;
            }
        }

        // Returns the position of the audio stream's `length` field.
        private long WriteHeader(int width, int height, int fps, bool hasAudio)
        {
            Four("RIFF"); _out.Write((uint)0); Four("AVI ");
            // The hdrl size is fixed: 4 bytes for hdrl, 64 for avih and 124 for the video strl
            // list, giving 192, plus 100 for the audio strl list, giving 292.
            Four("LIST"); _out.Write((uint)(192 + (hasAudio ? 100 : 0))); Four("hdrl");
            Four("avih"); _out.Write((uint)56);
            // The first avih field is microseconds per frame, for example 33333 at 30 fps. Total
            // frames at offset 48 and suggested buffer size at offset 60 stay zero until Finish.
            _out.Write((uint)(1000000 / fps)); _out.Write((uint)0); _out.Write((uint)0);
            _out.Write((uint)(hasAudio ? 272 : 16));
            _out.Write((uint)0); _out.Write((uint)0); _out.Write((uint)(hasAudio ? 2 : 1));
            _out.Write((uint)0); _out.Write((uint)width); _out.Write((uint)height);
            _out.Write((uint)0); _out.Write((uint)0); _out.Write((uint)0); _out.Write((uint)0);
            Four("LIST"); _out.Write((uint)116); Four("strl");
            // Video strh: scale 1 over rate fps gives one unit per frame. The length at offset 140
            // and the suggested buffer size at offset 144 are filled in by Finish.
            Four("strh"); _out.Write((uint)56); Four("vids"); Four("MJPG");
            _out.Write((uint)0); _out.Write((ushort)0); _out.Write((ushort)0);
            _out.Write((uint)0); _out.Write((uint)1); _out.Write((uint)fps);
            _out.Write((uint)0); _out.Write((uint)0);
            _out.Write((uint)0); _out.Write(uint.MaxValue);
            _out.Write((uint)0); _out.Write((short)0); _out.Write((short)0); _out.Write((short)width); _out.Write((short)height);
            Four("strf"); _out.Write((uint)40); _out.Write((uint)40);
            _out.Write(width); _out.Write(height); _out.Write((ushort)1); _out.Write((ushort)24);
            Four("MJPG"); _out.Write((uint)(width * height * 3)); _out.Write(0); _out.Write(0);
            _out.Write((uint)0); _out.Write((uint)0);
            if (!hasAudio) return 0;
            Four("LIST"); _out.Write((uint)(4 + 8 + 56 + 8 + 16)); Four("strl");
            Four("strh"); _out.Write((uint)56); Four("auds");
            _out.Write((uint)0); _out.Write((uint)0); _out.Write((ushort)0); _out.Write((ushort)0);
            _out.Write((uint)0); _out.Write((uint)2);
            _out.Write((uint)88200); _out.Write((uint)0);
            var length = _file.Position; _out.Write((uint)0);
            _out.Write((uint)_pcm.Length); _out.Write(uint.MaxValue);
            _out.Write((uint)2);
            _out.Write(0L);
            Four("strf"); _out.Write((uint)16);
            _out.Write((ushort)1); _out.Write((ushort)1); _out.Write(RecordingAudio.SampleRate); _out.Write(88200);
            _out.Write((ushort)2); _out.Write((ushort)16);
            return length;
        }

        private void Four(string code) { _out.Write(Encoding.ASCII.GetBytes(code)); }

        // `time` is in 100 ns units since the start of capture; a null frame only advances the clock.
        public void Write(byte[] bgra, int stride, long time)
        {
            if (_finished) return;
            // Audio up to this time is written before the frame, so audio and video chunks stay
            // interleaved in the movi list.
            PumpAudio(time, false);
            // Rounds the time to the nearest frame slot: at 30 fps, time 5,000,000 gives
            // (150,000,000 + 5,000,000) / 10,000,000 = 15.
            var wanted = (time * _fps + Second / 2) / Second;
            // A slot that is already filled drops this frame. Skipped slots get empty chunks: with
            // _nextFrame at 12 and wanted at 15, slots 12 to 14 are written empty and the picture
            // goes into slot 15.
            if (wanted < _nextFrame) return;
            while (_nextFrame < wanted) VideoChunk(Array.Empty<byte>());
            if (bgra == null) { VideoChunk(Array.Empty<byte>()); return; }
            var jpeg = JpegEncoder.Encode(new CapturedFrame(_width, _height, stride, bgra), JpegQuality);
            VideoChunk(jpeg);
        }

        private void VideoChunk(byte[] data)
        {
            Chunk(false, data, data.Length);
            _nextFrame++;
        }

        public void PumpAudio(long time, bool final)
        {
            if (_audio == null || _pcm == null) return;
            var through = _audio.SampleAt(_segmentStart + time);
            if (final) _audio.WaitFor(through);
            // Reads blocks of at most 11025 samples until the file reaches the target sample. A
            // read of zero ends the loop, and the rest is left for a later call.
            while (_startSample + _audioSamples < through)
            {
                var at = _startSample + _audioSamples;
                var count = (int)Math.Min(through - at, _pcm.Length / 2);
                var read = _audio.Read(at, _pcm, count, final);
                if (read == 0) break;
                Chunk(true, _pcm, read * 2);
                _audioSamples += read;
            }
        }

        private void Chunk(bool audio, byte[] data, int count)
        {
            // The chunk header's offset from the movi fourcc, in the form idx1 expects.
            var offset = (uint)(_file.Position - _moviStart);
            Four(audio ? "01wb" : "00dc"); _out.Write((uint)count);
            _out.Write(data, 0, count);
            // RIFF chunks are word aligned, so odd-length data gets one pad byte that neither the
            // size field nor the index counts.
            if ((count & 1) != 0) _out.Write((byte)0);
            _index.Add(Tuple.Create(audio, offset, (uint)count));
            if ((uint)count > _maxChunk) _maxChunk = (uint)count;
        }

        public void Finish(long endTime)
        {
            if (_finished) return;
            _finished = true;
            try
            {
                Exception audioError = null;
                // An audio failure is held and rethrown only after the header has been completed,
                // so the video written so far still ends up in a finished file.
                try { PumpAudio(endTime, true); }
                catch (Exception ex) { audioError = ex; }
                // Rounds up so that a partial last frame period still gets a slot: at 30 fps,
                // 10,100,000 gives (303,000,000 + 9,999,999) / 10,000,000 = 31.
                var duration = (endTime * _fps + Second - 1) / Second;
                while (_nextFrame < duration) VideoChunk(Array.Empty<byte>());
                var moviEnd = _file.Position;
                Four("idx1"); _out.Write((uint)(_index.Count * 16));
                foreach (var entry in _index)
                {
                    Four(entry.Item1 ? "01wb" : "00dc");
                    // Non-empty chunks get flag 16, which marks a key frame; empty padding chunks
                    // get no flags.
                    _out.Write(entry.Item3 == 0 ? 0u : 16u); _out.Write(entry.Item2); _out.Write(entry.Item3);
                }
                var end = _file.Position;
                Patch(4, (uint)(end - 8));
                // The movi list size runs from the movi fourcc to the start of idx1; RIFF size
                // above leaves out the 8-byte RIFF header.
                Patch(_moviStart - 4, (uint)(moviEnd - _moviStart));
                // Offsets 48 and 60 are the avih total frames and suggested buffer size; offsets
                // 140 and 144 are the video stream length and suggested buffer size.
                Patch(48, (uint)_nextFrame); Patch(60, _maxChunk);
                Patch(140, (uint)_nextFrame); Patch(144, _maxChunk);
                // The audio stream length is stored as a count of two-byte samples.
                if (_audio != null) Patch(_audioLengthPosition, (uint)_audioSamples);
                _out.Flush();
                if (audioError != null) throw audioError;
            }
            finally { _out.Dispose(); _file.Dispose(); }
        }

        private void Patch(long position, uint value)
        {
            _file.Position = position;
            _out.Write(value);
        }

        public void Dispose()
        {
            if (_finished) return;
            _finished = true;
            try { _out.Dispose(); _file.Dispose(); }
            catch { }
        }
    }
}
