// Stand-in for the Broadcastify feed: serves an MP3 (the program serves tone.mp3, a steady tone) at http://127.0.0.1:PORT/
// as an endless live stream, the file looped and sent in tenths of a second at its bit rate after a second's burst,
// until it is stopped.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NAudio.Wave;

namespace Feed
{
    public class FeedServer : IDisposable
    {
        private readonly byte[] _mp3;
        private readonly int _bytesPerSecond;
        private readonly TcpListener _listener;
        private volatile bool _stopped;

        public FeedServer(int port, string mp3)
        {
            _mp3 = File.ReadAllBytes(mp3);
            _bytesPerSecond = Mp3Frame.LoadFromStream(new MemoryStream(_mp3)).BitRate / 8;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            using (var feed = new FeedServer(int.Parse(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tone.mp3")))
            {
                Console.WriteLine("Feed at http://127.0.0.1:" + feed.Port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var request = new StreamReader(stream, Encoding.ASCII);
                while (!string.IsNullOrEmpty(request.ReadLine())) { }
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\n\r\n");
                var clock = Stopwatch.StartNew();
                try
                {
                    stream.Write(header, 0, header.Length);
                    for (long sent = 0; !_stopped; )
                    {
                        int offset = (int)(sent % _mp3.Length);
                        int count = Math.Min(_bytesPerSecond / 10, _mp3.Length - offset);
                        stream.Write(_mp3, offset, count);
                        sent += count;
                        double ahead = (double)(sent - _bytesPerSecond) / _bytesPerSecond - clock.Elapsed.TotalSeconds;
                        if (ahead > 0)
                            Thread.Sleep(TimeSpan.FromSeconds(ahead));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }
    }
}
