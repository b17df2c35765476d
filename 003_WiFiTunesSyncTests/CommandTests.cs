/*
 * Drives the one running daemon over TCP through DaemonFixture and checks each command's reply
 * against the sample library, either line by line or byte for byte. As split by the fixture, a
 * successful text reply is an empty line, the status line, the payload lines and one end marker.
 * After the close request the daemon writes one more end marker, which is why most expected arrays
 * end with End twice. Tests that change AppSettings or environment variables put the old value
 * back in finally, so later tests see the fixture's setup again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using WiFiTunesSync;
using WiFiTunesSync.Util;
using Xunit;

namespace WiFiTunesSyncTests
{
    /// <summary>
    /// The collection shares the fixture with UpdateTests, and xUnit runs a collection's tests one
    /// at a time, so these tests never change the shared settings while another test is running.
    /// </summary>
    [Collection("daemon")]
    public class CommandTests
    {
        private const string End = DaemonFixture.End;
        private readonly DaemonFixture daemon;

        public CommandTests(DaemonFixture daemon)
        {
            this.daemon = daemon;
        }

        private static long FileSize(string name)
        {
            return new FileInfo(Path.Combine(DaemonFixture.LibraryDir, "tracks", name)).Length;
        }

        /// <summary>
        /// A binary reply has no status lines: the raw bytes are followed by exactly one end-marker
        /// line. For a 300-byte file the reply is 308 bytes, because "__END__\n" is 8 ASCII bytes;
        /// this checks those 8 bytes and returns the first 300.
        /// </summary>
        private static byte[] WithoutEndLine(byte[] reply)
        {
            string endLine = End + "\n";
            Assert.Equal(endLine, System.Text.Encoding.ASCII.GetString(reply, reply.Length - endLine.Length, endLine.Length));
            return reply.Take(reply.Length - endLine.Length).ToArray();
        }

        [Fact]
        public void TestAnswersOkWithTheVersionFromAppConfig()
        {
            // The payload is the application's version followed by its version code after a tab.
            Assert.Equal(new[] { "", "STATUS:OK", "1.0.0\t1", End, End }, daemon.Command("TEST"));
        }

        [Fact]
        public void DaemonErrorsEachEndWithTheMarkerAndTheConnectionGoesOn()
        {
            // Six requests go on one connection. The first has no command line, the second names
            // an unknown command, the third has no password and the fourth has a wrong one. The
            // last two are valid and still get normal replies, so an error does not end the
            // connection.
            string[] lines = DaemonFixture.Lines(daemon.Exchange(
                "password=secret\n" + End + "\n"
                + "command=NOPE\npassword=secret\n" + End + "\n"
                + "command=TEST\n" + End + "\n"
                + "command=TEST\npassword=wrong\n" + End + "\n"
                + "command=GET_SERVER_NAME\npassword=secret\n" + End + "\n"
                + "command=TEST\npassword=secret\n" + End + "\n"));
            // Error lines can begin with a BOM, and Lines strips it only from the start of the
            // whole reply, so each line is trimmed here.
            lines = lines.Select(l => l.TrimStart('\uFEFF')).ToArray();

            // The leading number is the kind of error, not the request's position: a missing and a
            // wrong password both give "3. ".
            Assert.StartsWith("1. ", lines[0]);
            Assert.EndsWith("(NO_COMMAND)", lines[0]);
            Assert.Equal(End, lines[1]);
            Assert.StartsWith("2. NOPE ", lines[2]);
            Assert.Equal(End, lines[3]);
            Assert.StartsWith("3. ", lines[4]);
            Assert.EndsWith("(AUTH_FAILURE)", lines[4]);
            Assert.Equal(End, lines[5]);
            Assert.StartsWith("4. ", lines[6]);
            Assert.EndsWith("(AUTH_FAILURE)", lines[6]);
            Assert.Equal(new[] { End, "", "STATUS:OK", Environment.MachineName, End, "", "STATUS:OK", "1.0.0\t1", End, End },
                lines.Skip(7));
        }

        [Fact]
        public void AnEmptySavedPasswordAcceptsAnyButNotNone()
        {
            // With an empty saved password, any password that is sent is accepted, but a request
            // with no password line still fails with error 3.
            AppSettings.GetInstance().Password = string.Empty;
            try
            {
                Assert.Equal("STATUS:OK", DaemonFixture.Lines(daemon.Exchange("command=TEST\npassword=any\n" + End + "\n"))[1]);
                Assert.StartsWith("3. ", DaemonFixture.Lines(daemon.Exchange("command=TEST\n" + End + "\n"))[0]);
            }
            finally
            {
                AppSettings.GetInstance().Password = DaemonFixture.Password;
            }
        }

        [Fact]
        public void PlaylistIndexListsFiltersAndCountsEnabledTracks()
        {
            // Library holds all three sample tracks, and old-demo.mp3 is the one disabled track,
            // so the enabled total leaves out its size.
            long library = FileSize("morning-walk.mp3") + FileSize("evening-rain.mp3") + FileSize("old-demo.mp3");
            long enabled = library - FileSize("old-demo.mp3");

            // Each playlist row gives the id, the name, the total bytes, the track count and the
            // EOL column.
            Assert.Equal(new[] { "", "STATUS:OK", "1\tLibrary\t" + library + "\t3\tEOL", "2\tFavourites\t" + enabled + "\t2\tEOL", End, End },
                daemon.Command("GET_PLAYLIST_INDEX"));
            // playlistName takes tab-separated names, and a name that matches no playlist is left
            // out without an error.
            Assert.Equal(new[] { "", "STATUS:OK", "2\tFavourites\t" + enabled + "\t2\tEOL", End, End },
                daemon.Command("GET_PLAYLIST_INDEX", "playlistName=Favourites\tNo such list"));
            // enabledOnly changes both the Library total and its count, which goes from 3 to 2.
            Assert.Equal("1\tLibrary\t" + enabled + "\t2\tEOL",
                daemon.Command("GET_PLAYLIST_INDEX", "enabledOnly=true")[2]);
        }

        [Fact]
        public void PlaylistDetailGivesTrackLinesWithTheFileName()
        {
            // The third line is the playlist name, and each track line after it starts with the
            // four-part id: source, playlist, track, database.
            string[] lines = daemon.Command("GET_PLAYLIST_DETAIL", "playlistId=1");
            Assert.Equal(new[] { "", "STATUS:OK", "Library" }, lines.Take(3));
            string[] first = lines[3].Split('\t');
            // Field 1 is the compilation flag as 0 or 1, and field 5 is the file size in bytes.
            // Field 6 is not checked.
            Assert.Equal(new[] { "1,1,11,11", "0", "The Sample Band", "The Sample Band", "First Steps", FileSize("morning-walk.mp3").ToString() },
                first.Take(6));
            // The file name is taken from the track's location, without its folder.
            Assert.Equal(new[] { "morning-walk.mp3", "Morning Walk", "EOL" }, first.Skip(7));
            Assert.Equal(new[] { "1,1,12,12", "1", "Various Artists", "Guest Singer" }, lines[4].Split('\t').Take(4));
            Assert.StartsWith("1,1,13,13\t", lines[5]);
            Assert.Equal(new[] { End, End }, lines.Skip(6));

            // With enabledOnly, only two track lines end in EOL, and the disabled track 13 is
            // missing.
            string[] enabledOnly = daemon.Command("GET_PLAYLIST_DETAIL", "playlistId=1", "enabledOnly=true");
            Assert.Equal(2, enabledOnly.Count(l => l.EndsWith("\tEOL")));
            Assert.DoesNotContain(enabledOnly, l => l.StartsWith("1,1,13,13"));
        }

        [Fact]
        public void TrackPreparesAThumbnailThatArtworkSendsOnceWithLyricsOnOneLine()
        {
            // Fields 7 and 8 say that the track has artwork and give its extension. Field 9
            // announces the byte count of the prepared thumbnail.
            string[] lines = daemon.Command("GET_TRACK", "databaseId=1,2,11,11", "art=true", "lyrics=true");
            Assert.Equal("STATUS:OK", lines[1]);
            string[] fields = lines[2].Split('\t');
            Assert.Equal(new[] { "1,2,11,11", "Morning Walk", "The Sample Band", "First Steps" }, fields.Take(4));
            Assert.Equal(new[] { "True", ".png" }, fields.Skip(7).Take(2));
            int announced = int.Parse(fields[9]);
            // The lyrics come back on a single line, with tabs in place of their line breaks.
            Assert.Equal("Walking in the morning\tunder a    blue sky\tby noon\t", lines[3]);

            string thumbnail = ArtworkUtils.GetArtworkTempThumbnailFilePath("1,2,11,11");
            Assert.True(File.Exists(thumbnail));
            // The image must be exactly the announced size and scaled to 200×150. After it is
            // sent, the temporary thumbnail is gone, so it can be fetched only once.
            byte[] image = WithoutEndLine(daemon.Exchange("command=GET_DOWNLOADED_ARTWORK\npassword=secret\ndatabaseId=1,2,11,11\noutput=true\n" + End + "\n"));
            Assert.Equal(announced, image.Length);
            using (Image thumb = Image.FromStream(new MemoryStream(image)))
            {
                Assert.Equal(new Size(200, 150), thumb.Size);
            }
            Assert.False(File.Exists(thumbnail));
        }

        [Fact]
        public void BinaryTrackSendsTheFileBytes()
        {
            // Even with a 16-byte buffer, the reply carries the whole file unchanged.
            byte[] reply = daemon.Exchange("command=GET_BINARY_TRACK\npassword=secret\ndatabaseId=1,1,12,12\nbuffer=16\n" + End + "\n");
            Assert.Equal(File.ReadAllBytes(Path.Combine(DaemonFixture.LibraryDir, "tracks", "evening-rain.mp3")), WithoutEndLine(reply));
        }

        [Fact]
        public void TestDownloadSendsTwoMillionBytesAndRefusesALengthOfZero()
        {
            // A length of 300000 still gives 2,000,000 bytes, so length does not set the size. A
            // length of 0 gets no bytes at all, not even the close marker.
            Assert.Equal(2000000, WithoutEndLine(daemon.Exchange("command=TEST_DOWNLOAD\npassword=secret\nlength=300000\n" + End + "\n")).Length);
            Assert.Empty(daemon.Exchange("command=TEST_DOWNLOAD\npassword=secret\nlength=0\n" + End + "\n"));
        }

        [Fact]
        public void StatusCheckSystemInfoAndServerName()
        {
            // STATUS_CHECK reports that the player is not running, yet STARTUP_ITUNES succeeds
            // because a library file is set.
            Assert.Equal(new[] { "", "STATUS:OK", "False", End, End }, daemon.Command("STATUS_CHECK"));
            Assert.Equal(new[] { "", "STATUS:OK", End, End }, daemon.Command("STARTUP_ITUNES"));
            // The system-info lines come in a fixed order: OS, culture, application version,
            // whether the player is running, and player version.
            Assert.Equal(new[] { "", "STATUS:OK", "OS=UNIX", "CULTURE=" + System.Threading.Thread.CurrentThread.CurrentCulture.Name,
                "APP_VERSION=1.0.0", "PLAYER_RUNNING=False", "PLAYER_VERSION=12.0.0 (stand-in)", End, End },
                daemon.Command("GET_SYSTEM_INFO"));
            Assert.Equal(new[] { "", "STATUS:OK", Environment.MachineName, End, End }, daemon.Command("GET_SERVER_NAME"));
        }

        [Fact]
        public void WithoutThePlayerStartupFailsAndSystemInfoSaysWhy()
        {
            string library = Environment.GetEnvironmentVariable("ITUNES_LIBRARY");
            Environment.SetEnvironmentVariable("ITUNES_LIBRARY", null);
            try
            {
                Assert.StartsWith("STATUS:ERROR:System.Runtime.InteropServices.COMException", daemon.Command("STARTUP_ITUNES")[1]);
                Assert.StartsWith("PLAYER_VERSION=ACQUISITION_FAILED:", daemon.Command("GET_SYSTEM_INFO")[6]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ITUNES_LIBRARY", library);
            }
        }

        [Fact]
        public void SystemLogComesBackReadable()
        {
            // The Japanese start-up message must come back intact, which shows the log text
            // survives the trip over the connection.
            string[] lines = daemon.Command("GET_SYSTEM_LOG");
            Assert.Equal("STATUS:OK", lines[1]);
            Assert.Contains(lines, l => l.Contains("デーモンの起動処理が完了。"));
        }

        [Fact]
        public void WhenNoPortCanBeBoundTheDaemonReportsAPortConflict()
        {
            // A free port is found, and then it and the five ports after it are held, so the
            // configured port and the next five are all busy when the new daemon starts.
            TcpListener[] taken = new TcpListener[6];
            TcpListener first = new TcpListener(IPAddress.Any, 0);
            first.Start();
            int port = ((IPEndPoint)first.LocalEndpoint).Port;
            first.Stop();
            string saved = AppSettings.GetInstance().Port;
            try
            {
                for (int i = 0; i < taken.Length; i++)
                {
                    taken[i] = new TcpListener(IPAddress.Any, port + i);
                    taken[i].Start();
                }
                AppSettings.GetInstance().Port = port.ToString();
                Daemon conflicted = new Daemon();
                conflicted.Start();
                // The new daemon reports the conflict through ErrorId after Start returns. The
                // shared daemon's port is not affected.
                Assert.Equal("SERVER_PORT_CONFLICT", conflicted.ErrorId);
            }
            finally
            {
                AppSettings.GetInstance().Port = saved;
                foreach (TcpListener listener in taken)
                {
                    // If a Start call throws partway through the loop, the later array entries are
                    // still null.
                    if (listener != null) listener.Stop();
                }
            }
        }
    }
}
