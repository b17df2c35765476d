using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WiFiTunesSync;
using WiFiTunesSyncCommon;
using Xunit;

namespace WiFiTunesSyncTests
{
    /// <summary>
    /// Starts the real Daemon once, on a free loopback port, with the stand-in's sample library.
    /// Mono keeps CommonApplicationData at /usr/share: a recorded update there is set aside for
    /// the run and put back after.
    /// </summary>
    public class DaemonFixture : IDisposable
    {
        public const string Password = "secret";
        public const string End = "__END__";

        public static readonly string LibraryDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-library");
        private static readonly string Backup = GlobalConsts.COMMON_APP_DATA_DIR + ".testbackup";

        public readonly int Port;
        private readonly Daemon daemon = new Daemon();

        public DaemonFixture()
        {
            if (Directory.Exists(GlobalConsts.COMMON_APP_DATA_DIR))
            {
                Directory.Move(GlobalConsts.COMMON_APP_DATA_DIR, Backup);
            }
            VersionInfo.Load();
            Environment.SetEnvironmentVariable("ITUNES_LIBRARY", Path.Combine(LibraryDir, "library.xml"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AppSettings.GetInstance().Port = Port.ToString();
            AppSettings.GetInstance().Password = Password;

            ManualResetEvent started = new ManualResetEvent(false);
            daemon.DaemonStartUpCompleted += (s, e) => started.Set();
            new Thread(daemon.Start) { IsBackground = true }.Start();
            Assert.True(started.WaitOne(10000), "daemon did not start");
        }

        /// <summary>
        /// Sends the lines, then the close marker, and returns every byte until the daemon closes.
        /// </summary>
        public byte[] Exchange(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port) { ReceiveTimeout = 30000 })
            using (NetworkStream stream = client.GetStream())
            using (MemoryStream reply = new MemoryStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request + "__CLOSE__\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.CopyTo(reply);
                return reply.ToArray();
            }
        }

        /// <summary>
        /// Runs one command with the password and returns its reply lines, without the BOM.
        /// </summary>
        public string[] Command(string command, params string[] parameters)
        {
            string request = "command=" + command + "\npassword=" + Password + "\n"
                + (parameters.Length > 0 ? string.Join("\n", parameters) + "\n" : "") + End + "\n";
            return Lines(Exchange(request));
        }

        public static string[] Lines(byte[] reply)
        {
            return Encoding.UTF8.GetString(reply).TrimStart('\uFEFF').Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        public void Dispose()
        {
            daemon.Stop();
            if (Directory.Exists(GlobalConsts.COMMON_APP_DATA_DIR))
            {
                Directory.Delete(GlobalConsts.COMMON_APP_DATA_DIR, true);
            }
            if (Directory.Exists(Backup))
            {
                Directory.Move(Backup, GlobalConsts.COMMON_APP_DATA_DIR);
            }
        }
    }

    [CollectionDefinition("daemon")]
    public class DaemonCollection : ICollectionFixture<DaemonFixture> { }
}
