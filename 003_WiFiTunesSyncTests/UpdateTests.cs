/*
 * Runs a small HTTP server on the configured update URL that serves an update description and its
 * files from a dictionary. The tests use it to check the check-and-download flow, the SHA-1 check,
 * the swap at the next start and the APPLICATION_UPDATE command. xUnit builds a new instance for
 * each test, so each test gets its own listener and file set. Dispose closes the listener, deletes
 * the shared app-data folder and reloads VersionInfo, so no recorded update carries over to the
 * next test.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WiFiTunesSync;
using WiFiTunesSyncCommon;
using Xunit;

namespace WiFiTunesSyncTests
{
    /// <summary>
    /// Serves update files on the program's UpdateUrl; each test ends with no update recorded.
    /// </summary>
    [Collection("daemon")]
    public class UpdateTests : IDisposable
    {
        private readonly DaemonFixture daemon;
        private readonly HttpListener server = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public UpdateTests(DaemonFixture daemon)
        {
            this.daemon = daemon;
            server.Prefixes.Add(ConfigurationManager.AppSettings["UpdateUrl"]);
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers one request at a time. A path that is not in files gets 404, and the loop ends
        /// when closing the listener makes GetContext throw.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = server.GetContext();
                    byte[] body;
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        public void Dispose()
        {
            server.Close();
            if (Directory.Exists(GlobalConsts.COMMON_APP_DATA_DIR))
            {
                Directory.Delete(GlobalConsts.COMMON_APP_DATA_DIR, true);
            }
            VersionInfo.Load();
        }

        private static readonly byte[] Content = Encoding.UTF8.GetBytes("the new version's file");

        /// <summary>
        /// The description names version 9.0 with the given code and one file, /lib/new.dll. That
        /// file is served under the zip path followed by its own path, which is where the download
        /// fetches it.
        /// </summary>
        private void Publish(int versionCode, string sha1)
        {
            files["/app/iphone/tools/wifi_itunes_sync.xml"] = Encoding.UTF8.GetBytes(
                "<update versionName=\"9.0\" versionCode=\"" + versionCode + "\"><file path=\"/lib/new.dll\" sha1=\"" + sha1 + "\" /></update>");
            files["/app/iphone/tools/wifi_itunes_sync.zip/lib/new.dll"] = Content;
        }

        private static string Sha1()
        {
            // Gives uppercase hex without dashes, the form the description's sha1 attribute
            // carries.
            return BitConverter.ToString(new SHA1Managed().ComputeHash(Content)).Replace("-", string.Empty);
        }

        [Fact]
        public void NewerVersionIsDownloadedCheckedAndSwappedInAtTheNextStart()
        {
            Publish(2, Sha1());
            UpdateExecutor executor = new UpdateExecutor();
            UpdateInfo info = executor.CheckUpdate();
            Assert.Equal(2, info.VersionCode);
            executor.DownloadFiles(info);
            // The download puts the file under DLL_UPDATE_DIR and records the pending version
            // name, which VersionInfo.Load reads back as TmpName.
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(GlobalConsts.DLL_UPDATE_DIR, "lib", "new.dll")));

            VersionInfo.Load();
            Assert.Equal("9.0", VersionInfo.GetInstance().TmpName);
            // UpdateFiles, the step Main runs at start-up, moves the update folder into
            // DLL_NEW_DIR and makes code 2 and name 9.0 the current version.
            new Updater().UpdateFiles();
            Assert.False(Directory.Exists(GlobalConsts.DLL_UPDATE_DIR));
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(GlobalConsts.DLL_NEW_DIR, "lib", "new.dll")));
            Assert.Equal(2, Updater.GetNowVersionCode());
            Assert.Equal("9.0", Updater.GetNowVersionName());
        }

        [Fact]
        public void AWrongSha1FailsAndLeavesNoUpdateFolder()
        {
            // "0000" can't match the content's hash, so the download throws and leaves neither the
            // folder nor a pending name.
            Publish(2, "0000");
            UpdateExecutor executor = new UpdateExecutor();
            Assert.Throws<UpdateFailedException>(() => executor.DownloadFiles(executor.CheckUpdate()));
            Assert.False(Directory.Exists(GlobalConsts.DLL_UPDATE_DIR));
            Assert.Equal("", VersionInfo.GetInstance().TmpName);
        }

        [Fact]
        public void ApplicationUpdateSaysCurrentThenUnreachable()
        {
            // Code 1 is not newer than the running version code 1 seen in the TEST reply, so the
            // command answers -1 and downloads nothing. Once the server is closed, it answers -97.
            Publish(1, Sha1());
            Assert.Equal(new[] { "", "STATUS:OK", "-1", DaemonFixture.End, DaemonFixture.End }, daemon.Command("APPLICATION_UPDATE"));
            Assert.False(Directory.Exists(GlobalConsts.DLL_UPDATE_DIR));

            server.Close();
            Assert.Equal(new[] { "", "STATUS:OK", "-97", DaemonFixture.End, DaemonFixture.End }, daemon.Command("APPLICATION_UPDATE"));
        }
    }
}
