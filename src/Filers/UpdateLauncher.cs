/*
 * Replaces the running executable when the server's version text differs from the assembly
 * version. UpdateAsync checks reachability and fetches the remote version. It then downloads the
 * new build as "melvovan.exe" into the working directory and leaves a hidden cmd chain to kill
 * this process, delete it, rename the download and start it again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace MelvoVan.Scripts.Filers
{
    class UpdateLauncher
    {
        private string curver = Assembly.GetExecutingAssembly().GetName().Version!.ToString(2);
        private string exename = Path.GetFileName(Environment.ProcessPath!);
        private string exepath = Environment.ProcessPath!;

        public async void UpdateAsync()
        {
            using HttpClient client = new();
            if (InternetTest.InternetPing())
            {
                try
                {
                    string content = await HttpResponseAsync(LauncherConst.LOAD_REFERENCE_VERSION)
                        ?? throw new HttpRequestException();
                    // Any difference starts the update, including a remote version lower than this
                    // one, and malformed remote text throws into the catch below.
                    if (Version.Parse(curver) != Version.Parse(content))
                    {
                        using (var stream = await client.GetStreamAsync(LauncherConst.LOAD_REFERENCE_LAUNCHER))
                        using (var file = new FileStream("melvovan.exe", FileMode.Create))
                        {
                            await stream.CopyToAsync(file);
                        }
                        // Steps are joined with &&, so each runs only if the previous one
                        // succeeded; the one-second timeout lets the process exit before its file
                        // is deleted.
                        Cmd("taskkill /f /im \"" + exename + "\" && timeout /t 1 && del \"" + exepath + "\" && ren melvovan.exe \"" + exename + "\" && \"" + exepath + "\"");
                    }
                }
                catch
                {
                    // Every failure, including a null version response, shows the same
                    // server-unreachable message.
                    MessageBox.Show("Сервер MelvoVan не отвечает :(");
                }
            }
            else
            {
                MessageBox.Show("Проверьте соединение с интернетом!");
            }
        }

        void Cmd(string line)
        {
            ProcessStartInfo psi = new()
            {
                FileName = "cmd",
                Arguments = "/c " + line,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }

        async Task<string?> HttpResponseAsync(string url)
        {
            using HttpClient net = new();
            HttpResponseMessage response = await net.GetAsync(url);
            // Returns null for a non-success status, which the caller turns into an exception.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
    }
}
