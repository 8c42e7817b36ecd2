using System;
using System.IO;
using System.Text;
using FenvaBex.Models;

namespace FenvaBex.Services
{
    /// <summary>
    /// Finds the audible part of a PCM WAV file and measures its level. Scan runs on the auto cue
    /// worker thread, so it only reads the file and touches no control; MainForm applies the
    /// result on the UI thread.
    /// </summary>
    public sealed class AutoCueService
    {
        /// <summary>
        /// A sample counts as audible above this level on the 0..1 scale, -40 dBFS. That is above
        /// one step of 8-bit audio (1/128), so dither in 8-bit silence stays silent.
        /// </summary>
        private const double SilenceThreshold = 0.01D;

        private const int FramesPerRead = 8192;

        /// <summary>
        /// The cues are the first and last sample above the silence threshold, in any channel. The
        /// RMS is taken over the audible part only, the peak over the whole file. A missing file,
        /// another format, or a file with nothing above the threshold gives Success false and the
        /// reason in Message.
        /// </summary>
        public AutoCueResult Scan(Song song)
        {
            if (!File.Exists(song.FileName))
            {
                return Fail("AUTO CUE FAILED - FILE NOT FOUND", 0);
            }

            try
            {
                // Shared read, so a file the player has open can still be scanned.
                using (FileStream stream = new FileStream(song.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    return ScanWave(reader);
                }
            }
            catch (IOException ex)
            {
                return Fail("AUTO CUE FAILED - " + ex.Message, 0);
            }
        }

        private static AutoCueResult ScanWave(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            if (stream.Length < 12 || ReadId(reader) != "RIFF")
            {
                return Fail("AUTO CUE FAILED - NOT A WAV FILE", 0);
            }
            reader.ReadUInt32();
            if (ReadId(reader) != "WAVE")
            {
                return Fail("AUTO CUE FAILED - NOT A WAV FILE", 0);
            }

            int formatTag = 0;
            int channels = 0;
            int sampleRate = 0;
            int bitsPerSample = 0;
            bool haveFormat = false;
            while (stream.Length - stream.Position >= 8)
            {
                string id = ReadId(reader);
                long size = reader.ReadUInt32();
                long next = stream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    formatTag = reader.ReadUInt16();
                    channels = reader.ReadUInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    bitsPerSample = reader.ReadUInt16();
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its
                    // sub-format GUID, after cbSize, valid bits and the channel mask.
                    if (formatTag == 0xFFFE && size >= 40)
                    {
                        reader.ReadBytes(8);
                        formatTag = reader.ReadUInt16();
                    }
                    haveFormat = true;
                }
                else if (id == "data")
                {
                    if (!haveFormat)
                    {
                        return Fail("AUTO CUE FAILED - WAV HAS NO FORMAT", 0);
                    }
                    if (formatTag != 1)
                    {
                        return Fail("AUTO CUE FAILED - WAV IS NOT PCM", 0);
                    }
                    if (channels <= 0 || sampleRate <= 0 || (bitsPerSample != 8 && bitsPerSample != 16 && bitsPerSample != 24 && bitsPerSample != 32))
                    {
                        return Fail("AUTO CUE FAILED - UNSUPPORTED PCM FORMAT", 0);
                    }
                    // Writers that stream often leave the size at 0 or too large, so the data runs
                    // at most to the end of the file.
                    long length = size == 0 ? stream.Length - stream.Position : Math.Min(size, stream.Length - stream.Position);
                    return Measure(reader, length, channels, sampleRate, bitsPerSample / 8);
                }
                stream.Position = Math.Min(next, stream.Length);
            }
            return Fail("AUTO CUE FAILED - WAV HAS NO AUDIO DATA", 0);
        }

        private static AutoCueResult Measure(BinaryReader reader, long length, int channels, int sampleRate, int bytesPerSample)
        {
            int frameSize = channels * bytesPerSample;
            long frame = 0;
            long first = -1;
            long last = -1;
            double peak = 0D;
            double sumSquares = 0D;
            double sumBeforeFirst = 0D;
            double sumThroughLast = 0D;
            long remaining = length - (length % frameSize);
            while (remaining > 0)
            {
                byte[] buffer = reader.ReadBytes((int)Math.Min(remaining, (long)FramesPerRead * frameSize));
                int frames = buffer.Length / frameSize;
                if (frames == 0)
                {
                    break;
                }
                remaining -= buffer.Length;
                for (int i = 0; i < frames; i++, frame++)
                {
                    double frameLevel = 0D;
                    double frameSquares = 0D;
                    for (int channel = 0; channel < channels; channel++)
                    {
                        double sample = ReadSample(buffer, i * frameSize + channel * bytesPerSample, bytesPerSample);
                        frameSquares += sample * sample;
                        frameLevel = Math.Max(frameLevel, Math.Abs(sample));
                    }
                    sumSquares += frameSquares;
                    peak = Math.Max(peak, frameLevel);
                    if (frameLevel > SilenceThreshold)
                    {
                        if (first < 0)
                        {
                            first = frame;
                            sumBeforeFirst = sumSquares - frameSquares;
                        }
                        last = frame;
                        sumThroughLast = sumSquares;
                    }
                }
            }

            int total = (int)(frame * 1000L / sampleRate);
            if (first < 0)
            {
                return Fail("AUTO CUE FAILED - NO AUDIO ABOVE SILENCE", total);
            }

            // The end cue falls after the last audible sample, so a tone of exactly 8000 samples
            // at 8000 Hz starting at 0 gives 0 to 1000 ms.
            int start = (int)(first * 1000L / sampleRate);
            int end = (int)((last + 1) * 1000L / sampleRate);
            return new AutoCueResult
            {
                Success = true,
                Message = "AUTO CUE OK",
                TotalMilliseconds = total,
                CueStartMilliseconds = start,
                CueEndMilliseconds = end,
                EffectiveMilliseconds = end - start,
                AverageRms = Math.Sqrt((sumThroughLast - sumBeforeFirst) / ((last - first + 1) * channels)),
                PeakLevel = Math.Min(1D, peak)
            };
        }

        /// <summary>
        /// Little-endian PCM scaled to -1..1: 8-bit is unsigned around 128, wider sizes are signed.
        /// </summary>
        private static double ReadSample(byte[] buffer, int offset, int bytesPerSample)
        {
            switch (bytesPerSample)
            {
                case 1:
                    return (buffer[offset] - 128) / 128D;
                case 2:
                    return (short)(buffer[offset] | (buffer[offset + 1] << 8)) / 32768D;
                case 3:
                    return ((buffer[offset] << 8 | buffer[offset + 1] << 16 | buffer[offset + 2] << 24) >> 8) / 8388608D;
                default:
                    return BitConverter.ToInt32(buffer, offset) / 2147483648D;
            }
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static AutoCueResult Fail(string message, int totalMilliseconds)
        {
            return new AutoCueResult { Success = false, Message = message, TotalMilliseconds = totalMilliseconds };
        }
    }
}
