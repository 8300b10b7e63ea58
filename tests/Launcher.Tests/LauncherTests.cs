/*
 * Runs FileDownloader and UpdateLauncher end to end against a Python http.server on port 8000, the
 * address the launcher constants point at. One ServerFixture serves a temporary folder for the
 * whole class. Each test's constructor empties that folder and removes Game and melvovan.exe from
 * the working directory, so tests share no files. Serve publishes a file, and NewDownloader
 * records the downloader's events into fields, so assertions can check both the files written and
 * the sizes reported. The launcher update is checked only once it has shown a message, because it
 * is not awaited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelvoVan.Scripts.Filers;
using Xunit;

namespace MelvoVan.Tests
{
    // Python's http.server serving a temp folder on port 8000 as the update server's directory listing.
    public sealed class ServerFixture : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
        private readonly Process _server;

        public ServerFixture()
        {
            // Fails at once if something already listens on 8000, since the tests would otherwise
            // talk to that server.
            using (TcpClient probe = new())
            {
                try { probe.Connect("127.0.0.1", 8000); }
                catch (SocketException) { }
                if (probe.Connected) throw new InvalidOperationException("Port 8000 is taken.");
            }

            _server = Process.Start(new ProcessStartInfo("python3",
                $"-m http.server 8000 --bind 127.0.0.1 --directory \"{Root}\"")
            {
                RedirectStandardError = true,
            })!;
            // Stderr, where http.server logs each request, is drained asynchronously so the pipe
            // never fills and stalls the server.
            _server.BeginErrorReadLine();

            using HttpClient client = new();
            // Polls about every 100 ms until the listing answers. Once attempt reaches 100 the
            // filter stops matching and the error escapes, and a server that has exited ends the
            // wait at once.
            for (int attempt = 0; ; attempt++)
            {
                if (_server.HasExited) throw new InvalidOperationException("The test server stopped.");
                try
                {
                    client.GetAsync("http://localhost:8000/").Result.EnsureSuccessStatusCode();
                    return;
                }
                catch (AggregateException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class LauncherTests : IClassFixture<ServerFixture>
    {
        private readonly string _root;
        /// <summary>
        /// Starts at -1 so a test can tell that the size event never fired.
        /// </summary>
        private long _total = -1;
        private long _progress;
        private bool _complete;

        public LauncherTests(ServerFixture server)
        {
            _root = server.Root;
            // xUnit builds a new instance for every test while the fixture is shared, so this
            // clears whatever the previous test served or downloaded.
            Directory.Delete(_root, true);
            Directory.CreateDirectory(_root);
            if (Directory.Exists("Game")) Directory.Delete("Game", true);
            File.Delete("melvovan.exe");
            MessageBox.Shown.Clear();
        }

        private void Serve(string path, string text)
        {
            string fullPath = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllText(fullPath, text);
        }

        private FileDownloader NewDownloader()
        {
            FileDownloader downloader = new();
            downloader.OnTotalSizeCalculated += size => _total = size;
            downloader.OnDownloadProgress += size => _progress += size;
            downloader.OnLoadComplete += () => _complete = true;
            return downloader;
        }

        [Fact]
        public async Task DownloadFetchesTheListedFilesIntoGame()
        {
            Serve("release/game.cfg", "cfg");
            Serve("release/data/level1.dat", "level one");

            await NewDownloader().StartDownloadAsync();

            Assert.Equal("cfg", File.ReadAllText("Game/game.cfg"));
            Assert.Equal("level one", File.ReadAllText("Game/data/level1.dat"));
            // 3 bytes of "cfg" plus 9 of "level one" give 12.
            Assert.Equal(12, _total);
            Assert.Equal(12, _progress);
            Assert.True(_complete);
        }

        [Fact]
        public async Task DownloadSkipsAndDoesNotCountAFileThatIsThere()
        {
            Serve("release/game.cfg", "new cfg");
            Serve("release/data/level1.dat", "level one");
            Directory.CreateDirectory("Game");
            File.WriteAllText("Game/game.cfg", "old");

            await NewDownloader().StartDownloadAsync();

            Assert.Equal("old", File.ReadAllText("Game/game.cfg"));
            Assert.Equal("level one", File.ReadAllText("Game/data/level1.dat"));
            // Game/game.cfg already exists, so only level1.dat's 9 bytes are counted.
            Assert.Equal(9, _total);
            Assert.Equal(9, _progress);
        }

        [Fact]
        public async Task CancelledDownloadThrowsQuietlyAndStartsAgain()
        {
            Serve("release/game.cfg", "cfg");
            Serve("release/data/level1.dat", "level one");
            FileDownloader downloader = NewDownloader();
            Action<long> cancel = null!;
            // Cancels at the first progress report and unsubscribes itself, so the restart below
            // runs to the end; cancel is assigned first so that the lambda can refer to itself.
            cancel = _ => { downloader.CancelDownload(); downloader.OnDownloadProgress -= cancel; };
            downloader.OnDownloadProgress += cancel;

            await Assert.ThrowsAsync<OperationCanceledException>(downloader.StartDownloadAsync);
            Assert.Empty(MessageBox.Shown);
            Assert.False(_complete);
            Assert.False(File.Exists("Game/data/level1.dat"));

            await downloader.StartDownloadAsync();
            Assert.Equal("level one", File.ReadAllText("Game/data/level1.dat"));
            // The total is 9, not 12, because game.cfg was saved by the cancelled run and is
            // skipped on the restart.
            Assert.Equal(9, _total);
            Assert.True(_complete);
        }

        [Fact]
        public async Task FailedDownloadShowsTheErrorAndRethrows()
        {
            Directory.CreateDirectory(Path.Combine(_root, "release"));
            // A link to a missing target still shows in the listing but cannot be served, so
            // fetching that file fails.
            File.CreateSymbolicLink(Path.Combine(_root, "release/lost.dat"), "nowhere");

            await Assert.ThrowsAsync<HttpRequestException>(NewDownloader().StartDownloadAsync);

            Assert.StartsWith("Ошибка загрузки: ", Assert.Single(MessageBox.Shown));
            Assert.False(_complete);
        }

        [Fact]
        public async Task FailedListingShowsTheErrorAndRethrows()
        {
            // http.server serves index.html for the folder instead of a listing, and its link
            // points at a folder that does not exist.
            Serve("release/index.html", "<a href=\"lost/\">lost/</a>");

            await Assert.ThrowsAsync<HttpRequestException>(NewDownloader().StartDownloadAsync);

            Assert.StartsWith("Ошибка загрузки: ", Assert.Single(MessageBox.Shown));
            Assert.False(_complete);
        }

        // UpdateAsync is async void; here it ends with a message: the server fails, or cmd, absent on Linux, can't start.
        private static async Task WaitForMessage()
        {
            // Gives up after about ten seconds without failing, which leaves the assertions below
            // to report what went wrong.
            for (int attempt = 0; attempt < 100 && MessageBox.Shown.IsEmpty; attempt++)
                await Task.Delay(100);
        }

        [Fact]
        public async Task UpdateSavesANewerLauncher()
        {
            Serve("version.txt", "2.0");
            Serve("melvovan.exe", "new launcher");
            // A stale local file, so the assertion proves the launcher was overwritten rather than
            // just present.
            File.WriteAllText("melvovan.exe", "left over");

            new UpdateLauncher().UpdateAsync();

            await WaitForMessage();
            Assert.Equal("new launcher", File.ReadAllText("melvovan.exe"));
        }

        [Fact]
        public async Task UpdateWithoutAVersionDownloadsNothing()
        {
            Serve("melvovan.exe", "new launcher");

            new UpdateLauncher().UpdateAsync();

            await WaitForMessage();
            Assert.Equal("Сервер MelvoVan не отвечает :(", Assert.Single(MessageBox.Shown));
            // Without version.txt, the launcher executable is not fetched even though the server
            // has it.
            Assert.False(File.Exists("melvovan.exe"));
        }
    }
}
