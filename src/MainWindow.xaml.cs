/*
 * Drives the game download from one button: a click starts a FileDownloader and shows its
 * progress, and a click while loading cancels it. _status sets both the button's text and whether
 * it is enabled. The constructor also starts a launcher update without awaiting it.
 */
using System;
using System.Windows;
using MelvoVan.Scripts;
using MelvoVan.Scripts.Filers;

namespace MelvoVan
{
    public partial class MainWindow : Window
    {
        private GameStatus _status = GameStatus.LoadRequired;
        private FileDownloader? _downloader;

        public MainWindow()
        {
            InitializeComponent();
            new UpdateLauncher().UpdateAsync();
            ShowStatus();
        }

        private async void OnLoadButtonClick(object sender, RoutedEventArgs e)
        {
            // A second click can arrive here because the handler yields at the await below; the
            // cancel ends that await with an exception, which is handled further down.
            if (_status == GameStatus.Loading)
            {
                _downloader?.CancelDownload();
                return;
            }

            FileDownloader downloader = new();
            downloader.OnTotalSizeCalculated += size => Progress.Maximum = size;
            downloader.OnDownloadProgress += size => Progress.Value += size;
            downloader.OnLoadComplete += () => _status = GameStatus.Ready;
            _downloader = downloader;
            Progress.Value = 0;
            _status = GameStatus.Loading;
            ShowStatus();

            try
            {
                await downloader.StartDownloadAsync();
            }
            catch (Exception)
            {
                // Any failure, cancellation included, puts the button back into its load state.
                _status = GameStatus.LoadRequired;
            }
            finally
            {
                downloader.Dispose();
                _downloader = null;
            }
            ShowStatus();
        }

        private void ShowStatus()
        {
            LoadButton.Content = _status switch
            {
                GameStatus.LoadRequired => "Загрузить",
                GameStatus.Loading => "Отмена",
                _ => "Готово",
            };
            LoadButton.IsEnabled = _status != GameStatus.Ready;
        }
    }
}
