using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The parts read and write relative paths in the current folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh current folder for one test; the old one comes back on Dispose.
    /// </summary>
    public sealed class WorkFolder : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;
        public readonly string Path;

        public WorkFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "update-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
        }
    }

    public static class Files
    {
        public static string Md5(string path)
        {
            return Md5(File.ReadAllBytes(path));
        }

        /// <summary>
        /// The md5 of a text as File.WriteAllText writes it.
        /// </summary>
        public static string TextMd5(string text)
        {
            return Md5(Encoding.UTF8.GetBytes(text));
        }

        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Mono gives "/" where Windows gives "\" in the names it builds itself; both count as one
        /// separator.
        /// </summary>
        public static string Norm(string path)
        {
            return Regex.Replace(path, @"[\\/]+", "\\");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits until the condition holds; fails the test after the given seconds.
        /// </summary>
        public static void Wait(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Holds(condition))
            {
                Assert.True(DateTime.Now < end, "Не дождались.");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A list that another thread changes while the condition reads it counts as not yet.
        /// </summary>
        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Listens on the "ShellPipe" pipe, as the client's shell does, and keeps each 4-byte signal.
    /// </summary>
    public sealed class ShellPipeListener : IDisposable
    {
        public readonly List<uint> Signals = new List<uint>();
        private volatile bool _stop;

        public ShellPipeListener()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (!_stop)
            {
                using (var pipe = new NamedPipeServerStream("ShellPipe", PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    var buffer = new byte[4];
                    int read = 0;
                    while (read < 4)
                        read += pipe.Read(buffer, read, 4 - read);
                    if (!_stop)
                        lock (Signals) Signals.Add(BitConverter.ToUInt32(buffer, 0));
                }
            }
        }

        public void Dispose()
        {
            _stop = true;
            // The listener may be between two pipes: try again until one takes the last signal.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", "ShellPipe", PipeDirection.Out))
                    {
                        pipe.Connect(1000);
                        pipe.Write(new byte[4], 0, 4);
                    }
                    return;
                }
                catch (TimeoutException)
                {
                    return;
                }
                catch (IOException)
                {
                    if (attempt == 5) throw;
                    Thread.Sleep(200);
                }
            }
        }
    }

    /// <summary>
    /// Speaks the update protocol on a raw socket: every message is answered by a one-byte
    /// acknowledgement.
    /// </summary>
    public sealed class RawClient : IDisposable
    {
        private readonly TcpClient _tcp;

        public RawClient(int port)
        {
            _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 30000 };
        }

        /// <summary>
        /// The server's end of a connection that a client engine opened.
        /// </summary>
        public RawClient(TcpClient accepted)
        {
            _tcp = accepted;
        }

        public void Send(string text)
        {
            _tcp.Client.Send(Encoding.Default.GetBytes(text));
            var ack = new byte[1];
            _tcp.Client.Receive(ack);
        }

        public void SendFile(string name, byte[] data)
        {
            Send(name + "|" + data.Length + "|");
            _tcp.Client.Send(data);
        }

        public string Read()
        {
            Files.Wait(() => _tcp.Available > 0);
            var text = new StringBuilder();
            var buffer = new byte[4096];
            while (_tcp.Available > 0)
                text.Append(Encoding.Default.GetString(buffer, 0, _tcp.Client.Receive(buffer)));
            _tcp.Client.Send(new byte[] { 1 });
            return text.ToString();
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }
}
