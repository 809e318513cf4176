/*
 * Streams an MP3 feed over HTTP and plays it with adjustable volume and stereo pan. Connect starts
 * a background worker that downloads bytes, splits them into MP3 frames, decodes them and fills a
 * buffered provider. The output device is built on the first decoded frame, and only then does the
 * player count as connected. The game thread only sets target volume and pan and calls Tick, which
 * restarts the worker after failures (up to five attempts, ten seconds after the last error).
 * StopPlayback and Dispose close the HTTP response, release the output and buffers, then wait
 * briefly for the worker.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Rage;

namespace LiveScanner
{
    internal class RadioPlayer : IDisposable
    {
        private readonly string _url;
        private BufferedWaveProvider _buffer;
        private VolumeProvider _volumeProvider;
        private IWavePlayer _waveOut;
        /// <summary>
        /// These flags are volatile because the game thread and the worker thread both read and
        /// write them.
        /// </summary>
        private volatile bool _connected;
        private volatile bool _connecting;
        private volatile bool _disposed;
        /// <summary>
        /// Kept even while no output exists, so the first frame starts playback at the latest
        /// requested level.
        /// </summary>
        private float _targetVolume;
        private float _targetPan;
        private Thread _streamThread;
        private HttpWebResponse _httpResponse;
        /// <summary>
        /// Counts failures since the last successful first frame; Disconnect sets it to the maximum
        /// so Tick stops retrying.
        /// </summary>
        private int _reconnectAttempts;
        /// <summary>
        /// MinValue means no failure yet, so the first retry is not delayed by the cooldown.
        /// </summary>
        private DateTime _lastFailTime = DateTime.MinValue;
        private static readonly TimeSpan ReconnectCooldown = TimeSpan.FromSeconds(10);
        private const int MaxReconnectAttempts = 5;

        public RadioPlayer(string url)
        {
            _url = url;
        }

        public void Connect()
        {
            // Does not start a second worker while one is starting or playing, or after Dispose.
            if (_connecting || _connected || _disposed) return;
            _connecting = true;
            _streamThread = new Thread(StreamWorker);
            // Runs as a background thread, so a worker still running does not keep the process
            // alive.
            _streamThread.IsBackground = true;
            _streamThread.Name = "LiveScanner_Stream";
            _streamThread.Start();
        }

        private void StreamWorker()
        {
            IMp3FrameDecompressor decompressor = null;
            Stream httpStream = null;

            try
            {
                Game.LogTrivial("[LiveScanner] Connecting to: " + _url);

                // Force TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = "LiveScanner/1.0";
                _httpResponse = (HttpWebResponse)request.GetResponse();
                httpStream = _httpResponse.GetResponseStream();

                Game.LogTrivial("[LiveScanner] HTTP connected. Reading stream...");

                // readBuffer holds each network chunk, assembler keeps undecoded bytes across
                // reads, and pcmBuffer receives one frame's decoded PCM.
                byte[] pcmBuffer = new byte[65536];
                byte[] readBuffer = new byte[8192];
                var assembler = new MemoryStream();

                while (!_disposed)
                {
                    int bytesRead = httpStream.Read(readBuffer, 0, readBuffer.Length);
                    if (bytesRead == 0) break;

                    // Appends the chunk at the end while keeping the read position on the first
                    // undecoded byte.
                    long pos = assembler.Position;
                    assembler.Seek(0, SeekOrigin.End);
                    assembler.Write(readBuffer, 0, bytesRead);
                    assembler.Position = pos;

                    // Parses only while more than four bytes remain past the position, the size of
                    // an MP3 frame header.
                    while (assembler.Position < assembler.Length - 4)
                    {
                        long framePos = assembler.Position;
                        Mp3Frame frame;
                        try
                        {
                            frame = Mp3Frame.LoadFromStream(assembler);
                        }
                        catch (EndOfStreamException)
                        {
                            // Frame not complete yet: wait for more data
                            assembler.Position = framePos;
                            break;
                        }
                        catch
                        {
                            // Any other parse error skips one byte and tries again, searching
                            // forward for the next valid header.
                            assembler.Position = framePos + 1;
                            continue;
                        }

                        // A null frame is handled like an incomplete one: rewind and wait for more
                        // data.
                        if (frame == null)
                        {
                            assembler.Position = framePos;
                            break;
                        }

                        // The first frame fixes the format for the whole session; its sample rate,
                        // channel count, frame length and bit rate configure the decoder.
                        if (decompressor == null)
                        {
                            Game.LogTrivial("[LiveScanner] First frame: " +
                                frame.SampleRate + "Hz, " +
                                frame.ChannelMode + ", " +
                                frame.BitRate + "bps");

                            decompressor = new AcmMp3FrameDecompressor(
                                new Mp3WaveFormat(frame.SampleRate,
                                    frame.ChannelMode == ChannelMode.Mono ? 1 : 2,
                                    frame.FrameLength, frame.BitRate));

                            _buffer = new BufferedWaveProvider(decompressor.OutputFormat);
                            // 30s headroom so the back-pressure sleep (past 10s)
                            // still leaves room for incoming samples.
                            _buffer.BufferDuration = TimeSpan.FromSeconds(30);
                            _buffer.DiscardOnBufferOverflow = true;
                            // A mono feed is made stereo so that it can be panned
                            _volumeProvider = new VolumeProvider(decompressor.OutputFormat.Channels == 1
                                ? new MonoToStereoProvider16(_buffer) : (IWaveProvider)_buffer) { Volume = _targetVolume, Pan = _targetPan };
                            _waveOut = new WasapiOut(AudioClientShareMode.Shared, 200);
                            _waveOut.Init(_volumeProvider);
                            _waveOut.Play();
                            // Connected becomes true only here, once the output exists, so
                            // SetVolume and SetPan touch the provider only from now on; a
                            // successful start also resets the failure count.
                            _connected = true;
                            _connecting = false;
                            _reconnectAttempts = 0;
                            Game.LogTrivial("[LiveScanner] Stream playing. Output: " +
                                decompressor.OutputFormat);
                        }

                        // Once the buffer holds 30 s, further samples are dropped instead of
                        // raising an error.
                        int decoded = decompressor.DecompressFrame(frame, pcmBuffer, 0);
                        _buffer.AddSamples(pcmBuffer, 0, decoded);
                    }

                    // Compact assembler buffer
                    if (assembler.Position > 0)
                    {
                        // Moves the unparsed tail to the front so the assembler stays small. For
                        // example, a length of 10000 at position 9700 keeps 300 bytes at offset 0.
                        long remaining = assembler.Length - assembler.Position;
                        if (remaining > 0)
                        {
                            byte[] tail = new byte[remaining];
                            assembler.Read(tail, 0, (int)remaining);
                            assembler.SetLength(0);
                            assembler.Write(tail, 0, (int)remaining);
                            assembler.Position = 0;
                        }
                        else
                        {
                            assembler.SetLength(0);
                            assembler.Position = 0;
                        }
                    }

                    // Back-pressure: if buffer gets too large (>10s ahead), sleep
                    // to let playback catch up before reading more data
                    if (_buffer != null && _buffer.BufferedDuration.TotalSeconds > 10)
                    {
                        Thread.Sleep(250);
                    }
                }

                // A zero-byte read ends the loop without counting a failure, so Tick may restart
                // as soon as the cooldown since the last error has passed.
                if (!_disposed)
                    Game.LogTrivial("[LiveScanner] Stream ended.");
            }
            catch (Exception ex)
            {
                // Exceptions that occur after Dispose are not counted as failures.
                if (!_disposed)
                {
                    Game.LogTrivial("[LiveScanner] Stream error: " + ex.Message);
                    _lastFailTime = DateTime.UtcNow;
                    _reconnectAttempts++;
                }
            }
            finally
            {
                // Runs on every exit path so Tick sees the player as idle; the output device and
                // buffer are left for StopPlayback to release.
                _connected = false;
                _connecting = false;
                try { if (decompressor != null) decompressor.Dispose(); } catch { }
                try { if (httpStream != null) httpStream.Close(); } catch { }
                try
                {
                    if (_httpResponse != null) { _httpResponse.Close(); _httpResponse = null; }
                }
                catch { }
            }
        }

        public void Disconnect()
        {
            _reconnectAttempts = MaxReconnectAttempts;
            StopPlayback();
            Game.LogTrivial("[LiveScanner] Disconnected.");
        }

        public void SetVolume(float volume)
        {
            // Clamped to 0..1 and stored. It reaches the live provider only while connected;
            // otherwise the output picks it up when it is built.
            _targetVolume = Math.Max(0f, Math.Min(1f, volume));
            if (_volumeProvider != null && _connected)
                _volumeProvider.Volume = _targetVolume;
        }

        public void SetPan(float pan)
        {
            _targetPan = Math.Max(-1f, Math.Min(1f, pan));
            if (_volumeProvider != null && _connected)
                _volumeProvider.Pan = _targetPan;
        }

        public void Tick()
        {
            if (_disposed) return;
            if (_connecting) return;

            // Retries only when idle, with fewer than five failures, and at least ten seconds
            // after the last one. The log shows the next attempt number: after two failures it
            // logs 3/5.
            if (!_connected
                && _reconnectAttempts < MaxReconnectAttempts
                && (DateTime.UtcNow - _lastFailTime) >= ReconnectCooldown)
            {
                Game.LogTrivial("[LiveScanner] Reconnecting (" + (_reconnectAttempts + 1) + "/" + MaxReconnectAttempts + ")...");
                // Discards the previous output and buffers before a fresh worker builds new ones.
                StopPlayback();
                Connect();
            }
        }

        private void StopPlayback()
        {
            _connected = false;

            // Close HTTP first so StreamWorker's blocking read() throws
            // and exits instead of continuing to decode into a dead WaveOut.
            try
            {
                if (_httpResponse != null)
                {
                    _httpResponse.Close();
                    _httpResponse = null;
                }
            }
            catch { }

            try
            {
                if (_waveOut != null)
                {
                    _waveOut.Stop();
                    _waveOut.Dispose();
                    _waveOut = null;
                }
            }
            catch { }

            // Dropping these lets the next first frame create fresh ones.
            _volumeProvider = null;
            _buffer = null;

            // Waits up to 3000 ms for the worker, then drops the reference whether or not it
            // finished.
            if (_streamThread != null && _streamThread.IsAlive)
                _streamThread.Join(3000);
            _streamThread = null;
        }

        public void Dispose()
        {
            // Repeated calls return at once. The flag is set before StopPlayback so the worker's
            // loop exits and its catch ignores the resulting exception.
            if (_disposed) return;
            _disposed = true;
            StopPlayback();
        }

        /// <summary>
        /// Scales 16-bit interleaved stereo samples in place as the output reads them, applying
        /// volume and then a per-channel pan gain.
        /// </summary>
        private class VolumeProvider : IWaveProvider
        {
            private readonly IWaveProvider _source;
            public float Volume { get; set; } = 1.0f;
            public float Pan { get; set; }

            public VolumeProvider(IWaveProvider source)
            {
                _source = source;
            }

            public WaveFormat WaveFormat { get { return _source.WaveFormat; } }

            public int Read(byte[] buffer, int offset, int count)
            {
                int read = _source.Read(buffer, offset, count);
                float vol = Volume;
                float pan = Pan;
                // At full volume with centered pan, the samples pass through unchanged.
                if (vol < 0.999f || pan != 0f)
                {
                    // Steps two bytes per sample; i % 4 == 0 marks the left sample of each
                    // four-byte stereo pair.
                    for (int i = 0; i < read; i += 2)
                    {
                        // Rebuilds the little-endian 16-bit value. Pan 0.5 gives a left gain of
                        // 0.5 and a right gain of 1; pan -0.5 keeps the left at 1 and halves the
                        // right.
                        short sample = (short)(buffer[offset + i] | (buffer[offset + i + 1] << 8));
                        // Left and right samples alternate: +1 pan silences the left, -1 the right
                        sample = (short)(sample * vol * (i % 4 == 0 ? 1f - Math.Max(0f, pan) : 1f + Math.Min(0f, pan)));
                        buffer[offset + i] = (byte)(sample & 0xFF);
                        buffer[offset + i + 1] = (byte)((sample >> 8) & 0xFF);
                    }
                }
                return read;
            }
        }
    }
}
