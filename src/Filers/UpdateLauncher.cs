using System;
using System.Diagnostics;
using System.Globalization;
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
        private string exename = AppDomain.CurrentDomain.FriendlyName;
        private string exepath = Assembly.GetExecutingAssembly().Location;

        public async void UpdateAsync()
        {
            using HttpClient client = new();
            if (InternetTest.InternetPing())
            {
                try
                {
                    string? content = await HttpResponseAsync(LauncherConst.LOAD_REFERENCE_VERSION);
                    if (Convert.ToDouble(curver, CultureInfo.InvariantCulture) !=
                        Convert.ToDouble(content, CultureInfo.InvariantCulture))
                    {
                        using (var stream = await client.GetStreamAsync(LauncherConst.LOAD_REFERENCE_LAUNCHER))
                        using (var file = new FileStream("melvovan.exe", FileMode.CreateNew))
                        {
                            await stream.CopyToAsync(file);
                        }
                        Cmd("taskkill /f /im \"" + exename + "\" && timeout /t 1 && del \"" + exepath + "\" && ren melvovan.exe \"" + exename + "\" && \"" + exepath + "\"");
                    }
                }
                catch
                {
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

        async Task<string?> HttpResponseAsync(string line)
        {
            using HttpClient net = new();
            HttpResponseMessage response = await net.GetAsync(line);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
    }
}
