using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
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
        public static void Write(string path, string text)
        {
            File.WriteAllText(path, text);
        }

        public static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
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
    }
}
