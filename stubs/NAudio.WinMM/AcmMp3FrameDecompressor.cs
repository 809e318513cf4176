// Stand-in for NAudio.WinMM, whose AcmMp3FrameDecompressor calls Windows' ACM MP3 codec: this one hands each frame
// to NLayer's managed MP3 decoder and gives 16-bit PCM at the frame's rate and channels, as ACM does.
using System;
using NLayer;

namespace NAudio.Wave
{
    public class AcmMp3FrameDecompressor : IMp3FrameDecompressor
    {
        private readonly MpegFrameDecoder _decoder = new MpegFrameDecoder();
        private readonly float[] _samples = new float[1152 * 2];

        public AcmMp3FrameDecompressor(WaveFormat sourceFormat)
        {
            OutputFormat = new WaveFormat(sourceFormat.SampleRate, 16, sourceFormat.Channels);
        }

        public WaveFormat OutputFormat { get; }

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
        {
            int count = _decoder.DecodeFrame(new Frame(frame), _samples, 0);
            for (int i = 0; i < count; i++)
            {
                short sample = (short)(Math.Max(-1f, Math.Min(1f, _samples[i])) * short.MaxValue);
                dest[destOffset + 2 * i] = (byte)sample;
                dest[destOffset + 2 * i + 1] = (byte)(sample >> 8);
            }
            return count * 2;
        }

        public void Reset()
        {
            _decoder.Reset();
        }

        /// <summary>
        /// Nothing is released here, unlike NAudio, whose decompressor frees its ACM conversion
        /// stream when disposed.
        /// </summary>
        public void Dispose()
        {
        }

        // An Mp3Frame as NLayer reads it: the header's fields, and the bits after the header and its CRC.
        private class Frame : IMpegFrame
        {
            private readonly Mp3Frame _frame;
            private int _bit;

            public Frame(Mp3Frame frame)
            {
                _frame = frame;
                Reset();
            }

            public int SampleRate { get { return _frame.SampleRate; } }
            public int SampleRateIndex { get { return (_frame.RawData[2] >> 2) & 3; } }
            public int FrameLength { get { return _frame.FrameLength; } }
            public int BitRate { get { return _frame.BitRate; } }
            public NLayer.MpegVersion Version
            {
                get { return (NLayer.MpegVersion)Enum.Parse(typeof(NLayer.MpegVersion), _frame.MpegVersion.ToString()); }
            }
            public NLayer.MpegLayer Layer { get { return (NLayer.MpegLayer)(4 - (int)_frame.MpegLayer); } }
            public MpegChannelMode ChannelMode { get { return (MpegChannelMode)(int)_frame.ChannelMode; } }
            public int ChannelModeExtension { get { return _frame.ChannelExtension; } }
            public int SampleCount { get { return _frame.SampleCount; } }
            public int BitRateIndex { get { return _frame.BitRateIndex; } }
            public bool IsCopyrighted { get { return _frame.Copyright; } }
            public bool HasCrc { get { return _frame.CrcPresent; } }
            public bool IsCorrupted { get { return false; } }

            public void Reset()
            {
                _bit = (_frame.CrcPresent ? 6 : 4) * 8;
            }

            public int ReadBits(int bitCount)
            {
                int value = 0;
                for (int i = 0; i < bitCount; i++, _bit++)
                {
                    int b = _bit / 8 < _frame.RawData.Length ? _frame.RawData[_bit / 8] : 0;
                    value = (value << 1) | ((b >> (7 - _bit % 8)) & 1);
                }
                return value;
            }
        }
    }
}
