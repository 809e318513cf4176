// Stand-in for NAudio.Wasapi, whose WasapiOut plays through Windows' WASAPI audio device: this one pulls audio from
// its provider as a device does and writes what it plays to a new numbered WAV file (out-1.wav, ...) in the working folder.
using System;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    public enum AudioClientShareMode
    {
        Shared,
        Exclusive
    }
}

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer
    {
        private static int _count;
        private readonly int _latency;
        private IWaveProvider _source;
        private WaveFileWriter _writer;
        private Timer _timer;

        public WasapiOut(AudioClientShareMode shareMode, int latency)
        {
            _latency = latency;
        }

        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState { get; private set; }
        public WaveFormat OutputWaveFormat { get { return _source.WaveFormat; } }
        /// <summary>
        /// Never raised in this stub, while NAudio's WasapiOut raises it when playback stops.
        /// </summary>
        public event EventHandler<StoppedEventArgs> PlaybackStopped { add { } remove { } }

        public void Init(IWaveProvider waveProvider)
        {
            _source = waveProvider;
            _writer = new WaveFileWriter("out-" + Interlocked.Increment(ref _count) + ".wav", waveProvider.WaveFormat);
        }

        public void Play()
        {
            PlaybackState = PlaybackState.Playing;
            _timer = new Timer(_ => Pull(), null, _latency, _latency);
        }

        // Every `latency` ms the device plays the next `latency` ms of audio.
        private void Pull()
        {
            lock (_writer)
            {
                if (PlaybackState != PlaybackState.Playing) return;
                byte[] buffer = new byte[_source.WaveFormat.ConvertLatencyToByteSize(_latency)];
                int read = _source.Read(buffer, 0, buffer.Length);
                _writer.Write(buffer, 0, read);
                _writer.Flush();
            }
        }

        public void Pause()
        {
            Stop();
        }

        public void Stop()
        {
            lock (_writer)
            {
                PlaybackState = PlaybackState.Stopped;
                _timer?.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
            _writer.Dispose();
        }
    }
}
