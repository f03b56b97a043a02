/*
 * Activates a licence from an entered code, or starts a new trial, through LicensingService. While
 * the request runs, all inputs are disabled. Success closes the dialog with true; Skip closes it
 * with false.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using ScreenRecorder.Licensing;

namespace ScreenRecorder.Views
{
    public partial class TrialWelcomeWindow : Window
    {
        private readonly LicensingService _licensingService;
        public TrialWelcomeWindow(LicensingService licensingService) { InitializeComponent(); _licensingService = licensingService; }
        /// <summary>
        /// These async void handlers await the shared method. Exceptions outside its filter are not
        /// caught there.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e) => await ActivateAsync(false);
        private async void NewTrialButton_Click(object sender, RoutedEventArgs e) => await ActivateAsync(true);
        private async Task ActivateAsync(bool startNewTrial)
        {
            // Every input is disabled so that a second click cannot start an overlapping request.
            StartButton.IsEnabled = false; NewTrialButton.IsEnabled = false; SkipButton.IsEnabled = false; TrialCodeTextBox.IsEnabled = false;
            ErrorText.Text = "Подключение…";
            try
            {
                if (startNewTrial) await _licensingService.StartTrialAsync();
                else await _licensingService.ActivateAsync(TrialCodeTextBox.Text);
                // Closes the dialog on success. The finally block still re-enables the controls on
                // the way out.
                DialogResult = true;
            }
            catch (Exception ex) when (ex is LicensingException || ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidLicenseTokenException || ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                // Storage and crypto failures get a message about the data folder. Network
                // failures and timeouts (HttpClient reports a timeout as TaskCanceledException)
                // get a connection message. Licensing errors show their own message as-is.
                ErrorText.Text = ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException ? "Не удалось сохранить лицензию. Проверьте доступ к папке данных приложения." : ex is HttpRequestException || ex is TaskCanceledException ? "Нет связи с сервером. Проверьте интернет." : ex.Message;
            }
            finally { StartButton.IsEnabled = true; NewTrialButton.IsEnabled = true; SkipButton.IsEnabled = true; TrialCodeTextBox.IsEnabled = true; }
        }
        private void SkipButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
