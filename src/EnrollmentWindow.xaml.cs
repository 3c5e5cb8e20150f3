/*
 * Reads the three entry boxes, runs a WebSocket register probe against the typed URL, and stores
 * nothing unless the probe reports Success. Only after that are the trimmed URL written into the
 * shared settings and the identity written to local storage. The caller reads Result once the
 * dialog returns true.
 */
using System.Windows;
using ReactFast.Models;
using ReactFast.Services;

namespace ReactFast
{
    /// <summary>
    /// Asks for server URL, serial number and API key, checks them with a one-shot WebSocket
    /// register and stores them when the server acknowledges.
    /// </summary>
    public partial class EnrollmentWindow : Window
    {
        private readonly AppSettings _settings;

        public DeviceIdentity? Result { get; private set; }

        public EnrollmentWindow(BackendClient backend, AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            UrlBox.Text = settings.BaseUrl;
        }

        private async void Enroll_Click(object sender, RoutedEventArgs e)
        {
            var url = UrlBox.Text.Trim().TrimEnd('/');
            var serial = SerialBox.Text.Trim();
            var apiKey = ApiKeyBox.Text.Trim();

            // The button stays disabled while the probe runs, which has a 10 s timeout, so a
            // second click cannot start another register in the meantime.
            EnrollButton.IsEnabled = false;
            StatusText.Text = "Connecting…";
            var probe = await DeviceWsClient.ProbeRegisterAsync(url, serial, apiKey, TimeSpan.FromSeconds(10));
            EnrollButton.IsEnabled = true;

            // Every other verdict (Nack, SessionAlreadyActive, Error) only shows the probe's
            // message. Nothing is stored, and the dialog stays open for another try.
            if (probe.Kind != WsRegisterProbeResultKind.Success)
            {
                StatusText.Text = probe.Message;
                return;
            }

            // Settings are saved before the identity, and both before Result and DialogResult are
            // set, so a caller that sees true finds both already written.
            _settings.BaseUrl = url;
            await LocalStorage.SaveSettingsAsync(_settings);

            var identity = new DeviceIdentity { SerialNumber = serial, ApiKey = apiKey, BaseUrl = url };
            await LocalStorage.SaveDeviceAsync(identity);

            Result = identity;
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
