/*
 * Copies a remote file tree, read from HTML index pages, into the local game directory and skips
 * whatever already exists there. StartDownloadAsync runs three phases in a fixed order. First it
 * crawls the listing and collects every URL whose local counterpart is missing into the shared
 * _discoveredPath set. Next it sums the Content-Length of those files and raises
 * OnTotalSizeCalculated. Last it downloads the files one at a time, raising OnDownloadProgress
 * after each and OnLoadComplete at the end. Local paths come from cutting a fixed-length prefix
 * off each URL, and one token source, tripped by CancelDownload, stops the crawl and the
 * downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelvoVan.Scripts.Filers
{
    public class FileDownloader
    {
        /// <summary>
        /// Number of leading characters ExtractRelativePath cuts from every URL to get the path
        /// under the game directory.
        /// </summary>
        private const int URL_PREFIX_LENGTH = 30;

        public event Action? OnLoadComplete;

        /// <summary>
        /// Raised once per run, before any file is written, with the summed sizes from
        /// CalculateTotalSizeAsync.
        /// </summary>
        public event Action<long>? OnTotalSizeCalculated;

        /// <summary>
        /// Raised after each file is written, with that file's Content-Length or 0 when the header
        /// is absent, so subscribers accumulate the values themselves.
        /// </summary>
        public event Action<long>? OnDownloadProgress;

        /// <summary>
        /// A cancelled source stays cancelled, so StartDownloadAsync swaps it for a new one before
        /// a new run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = null!;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Absolute URLs, with directories ending in '/', whose local file was missing when found;
        /// a set, so a file linked twice is fetched once.
        /// </summary>
        private readonly HashSet<string> _discoveredPath = new();

        public FileDownloader()
        {
            _httpClient = new HttpClient();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task StartDownloadAsync()
        {
            // Without this swap, a run started after CancelDownload would stop at the first
            // ThrowIfCancellationRequested.
            if (_cancellationTokenSource.IsCancellationRequested)
                _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                await PerformDownloadAsync();
                OnLoadComplete?.Invoke();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without a message box, so callers can tell it apart
                // from a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure shows the message to the user and still propagates;
                // OnLoadComplete is then not raised.
                MessageBox.Show($"Ошибка загрузки: {ex.Message}");
                throw;
            }
        }

        public void CancelDownload()
        {
            _cancellationTokenSource?.Cancel();
        }

        private async Task PerformDownloadAsync()
        {
            Uri parentUri = new(LauncherConst.LOAD_REFERENCE);
            // Clears the previous run's results so they are not downloaded again.
            _discoveredPath.Clear();

            await DiscoverAllPathsAsync(parentUri.ToString());

            // Runs only after the crawl has fully completed, because it reads the finished set.
            long totalSize = await CalculateTotalSizeAsync();

            OnTotalSizeCalculated?.Invoke(totalSize);

            await DownloadAllFilesAsync();
        }


        private void AddIfMissingLocally(string fullPath)
        {
            string relativePath = ExtractRelativePath(fullPath);
            var localPath = Path.Combine(LauncherConst.GAME_DIRECTORY, relativePath);

            // File.Exists is false for a directory path, so directory URLs are always recorded and
            // later handled by CreateDirectoryIfNotExistsAsync.
            if (!File.Exists(localPath))
            {
                _discoveredPath.Add(fullPath);
            }
        }

        private async Task DiscoverAllPathsAsync(string url)
        {
            try
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                string htmlContent = await _httpClient.GetStringAsync(url);
                HtmlAgilityPack.HtmlDocument htmlDoc = new();
                htmlDoc.LoadHtml(htmlContent);

                var linkNodes = htmlDoc.DocumentNode.SelectNodes("//a[@href]");
                // HtmlAgilityPack returns null rather than an empty collection when no anchor
                // matches, which ends this branch of the crawl.
                if (linkNodes == null) return;

                // One slot per link, with Task.CompletedTask for links that do not recurse, so
                // WhenAll never sees a null.
                var subDirectoryTasks = new Task[linkNodes.Count];

                for (int i = 0; i < linkNodes.Count; i++)
                {
                    var link = linkNodes[i];
                    string href = link.GetAttributeValue("href", string.Empty);
                    if (string.IsNullOrEmpty(href))
                    {
                        subDirectoryTasks[i] = Task.CompletedTask;
                        continue;
                    }

                    string fullPath = new Uri(new Uri(url), href).ToString();

                    AddIfMissingLocally(fullPath);

                    // Only hrefs ending in '/' are crawled, and "../" is excluded so the crawl
                    // does not climb back to a parent page and loop.
                    if (href.EndsWith("/") && !href.EndsWith("../"))
                    {
                        subDirectoryTasks[i] = DiscoverAllPathsAsync(fullPath);
                    }
                    else
                    {
                        subDirectoryTasks[i] = Task.CompletedTask;
                    }
                }

                // Waits for every subdirectory crawl, so the set is complete when the top-level
                // call returns; one failing page faults the whole crawl.
                await Task.WhenAll(subDirectoryTasks);
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"Ошибка при получении содержимого {url}: {ex.Message}");
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }

        /// <summary>
        /// Requests every non-directory URL at once; a missing header or any failure counts as 0.
        /// </summary>
        private async Task<long> CalculateTotalSizeAsync()
        {
            var sizeTasks = _discoveredPath
                .Where(path => !path.EndsWith("/"))
                .Select(async path =>
                {
                    try
                    {
                        using HttpResponseMessage response = await _httpClient.GetAsync(path,
                            HttpCompletionOption.ResponseContentRead);
                        return response.Content.Headers.ContentLength ?? 0;
                    }
                    catch
                    {
                        return 0L;
                    }
                });

            var sizes = await Task.WhenAll(sizeTasks);
            return sizes.Sum();
        }

        private async Task DownloadAllFilesAsync()
        {
            // HashSet order is unspecified, so file downloads create their own parent directories
            // instead of relying on directory entries coming first.
            foreach (string fullPath in _discoveredPath)
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                string relativePath = ExtractRelativePath(fullPath);
                // A URL no longer than the prefix yields an empty relative path and is skipped.
                if (string.IsNullOrEmpty(relativePath)) continue;

                string localPath = Path.Combine(LauncherConst.GAME_DIRECTORY, relativePath);
                // Skips any path that resolves outside the game directory, for example through
                // ".." segments.
                if (!IsWithinGameDirectory(localPath)) continue;

                if (fullPath.EndsWith("/"))
                {
                    await CreateDirectoryIfNotExistsAsync(localPath);
                }
                else
                {
                    await DownloadFileIfNotExistsAsync(fullPath, localPath);
                }
            }
        }

        /// <summary>
        /// Compares full paths without case. With base "C:\Game", "C:\Game\data\x" passes, but
        /// "C:\GameOld\x" fails because a separator is appended before StartsWith. An empty
        /// GAME_DIRECTORY means the current directory.
        /// </summary>
        private static bool IsWithinGameDirectory(string localPath)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(LauncherConst.GAME_DIRECTORY)
                    ? "."
                    : LauncherConst.GAME_DIRECTORY)
                .TrimEnd(separators);
            string targetPath = Path.GetFullPath(localPath).TrimEnd(separators);

            return targetPath.Equals(baseDirectory, StringComparison.OrdinalIgnoreCase) ||
                   targetPath.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plain character cut with no URL parsing. A 40-character URL returns its last 10
        /// characters, and the '/' separators are left for Path.Combine.
        /// </summary>
        private string ExtractRelativePath(string fullPath)
        {
            if (fullPath.Length <= URL_PREFIX_LENGTH)
                return string.Empty;

            return fullPath.Substring(URL_PREFIX_LENGTH);
        }

        private async Task CreateDirectoryIfNotExistsAsync(string directoryPath)
        {
            // Runs the blocking directory calls on the thread pool.
            await Task.Run(() =>
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
            });
        }

        private async Task DownloadFileIfNotExistsAsync(string remoteUrl, string localPath)
        {
            // Checked again here because the file may have appeared since the crawl.
            if (File.Exists(localPath)) return;

            try
            {
                var directoryPath = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                using HttpResponseMessage response =
                    await _httpClient.GetAsync(remoteUrl, _cancellationTokenSource.Token);

                // A non-success status throws HttpRequestException, which is logged and rethrown
                // below, ending the run.
                response.EnsureSuccessStatusCode();

                // FileMode.Create truncates any file that appeared between the check and this
                // point.
                using var fileStream = new FileStream(localPath, FileMode.Create);
                await response.Content.CopyToAsync(fileStream);

                long fileSize = response.Content.Headers.ContentLength ?? 0;
                OnDownloadProgress?.Invoke(fileSize);
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"Ошибка загрузки файла {remoteUrl}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Cancels any running work before disposing, so the instance cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _httpClient?.Dispose();
        }
    }
}
