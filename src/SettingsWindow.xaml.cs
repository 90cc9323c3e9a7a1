/*
 * Lets the user edit, test and save the serial port and baud rate used to reach the device. The
 * constructor fills the fields from the settings service. Save checks the fields with
 * TryReadSettings, writes them back and closes the dialog with a true result. Scan and Test run
 * SerialDeviceDetector.TestConnection on a worker thread while the buttons are disabled, then pass
 * the result to ShowConnectionTestResult, which logs the transcript, shows it and sets the colored
 * status line. A scan may copy a found port and baud into the fields, but nothing is stored until
 * Save is pressed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace GScriptStudio
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Supplies the stored connection settings when the window opens and receives them on Save;
        /// the window keeps no separate copy.
        /// </summary>
        private readonly AppSettingsService settingsService;

        public SettingsWindow(AppSettingsService settingsService)
        {
            InitializeComponent();
            this.settingsService = settingsService;
            // Validation parses the combo box Text rather than the selected item, so any positive
            // integer text passes, whether or not it is in this list.
            BaudRateComboBox.ItemsSource = SerialDeviceDetector.SupportedBaudRates;

            DeviceConnectionSettings settings = settingsService.LoadConnectionSettings();
            ComPortTextBox.Text = settings.ComPort;
            BaudRateComboBox.Text = settings.BaudRate.ToString();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty COM port is allowed here, so Save can store settings with no port; only
            // testing insists on one.
            if (!TryReadSettings(requireComPort: false, out DeviceConnectionSettings settings))
            {
                return;
            }

            this.settingsService.SaveConnectionSettings(settings);
            // Setting DialogResult closes a window shown with ShowDialog and returns true to its
            // caller.
            this.DialogResult = true;
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // This is read before the scan can change the fields, so the status can say whether
            // the found settings differ. It is null when the baud text does not parse, which makes
            // any found result count as new.
            DeviceConnectionSettings? originalSettings = ReadCurrentSettingsOrNull();
            SetButtonsEnabled(false);
            ClearStatus();
            TestOutputTextBox.Text = "Scanning for xTool serial settings...";

            try
            {
                // TestConnection runs on a worker thread so the window stays responsive. The code
                // after await resumes on the UI thread, where the controls may be touched. Here it
                // is given no settings, unlike in the test handler.
                ConnectionTestResult result = await Task.Run(() => SerialDeviceDetector.TestConnection(null, false));
                ShowConnectionTestResult(result, acceptSuccessfulResult: true, originalSettings);
            }
            catch (Exception exception)
            {
                // Exceptions must be caught here because an exception escaping an async void
                // handler is raised on the dispatcher.
                TestOutputTextBox.Text = $"Scan failed: {exception.Message}";
            }
            finally
            {
                // This runs after both success and failure, so the buttons never stay disabled.
                SetButtonsEnabled(true);
            }
        }

        private async void TestCurrentButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadSettings(requireComPort: true, out DeviceConnectionSettings settings))
            {
                return;
            }

            SetButtonsEnabled(false);
            ClearStatus();
            TestOutputTextBox.Text = "Testing current xTool settings...";

            try
            {
                ConnectionTestResult result = await Task.Run(() => SerialDeviceDetector.TestConnection(settings, true));
                // A test only reports its result; the fields are left as typed and are not
                // compared with anything.
                ShowConnectionTestResult(result, acceptSuccessfulResult: false, null);
            }
            catch (Exception exception)
            {
                TestOutputTextBox.Text = $"Test failed: {exception.Message}";
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Unlike TryReadSettings, this sets no status and accepts an empty COM port, because it
        /// only supplies a value to compare a scan result against.
        /// </summary>
        private DeviceConnectionSettings? ReadCurrentSettingsOrNull()
        {
            string comPort = ComPortTextBox.Text.Trim();
            string selectedBaudRateText = BaudRateComboBox.Text.Trim();

            if (int.TryParse(selectedBaudRateText, out int baudRate) &&
                baudRate > 0)
            {
                return new DeviceConnectionSettings(comPort, baudRate);
            }

            return null;
        }

        private static bool SettingsMatch(DeviceConnectionSettings left, DeviceConnectionSettings right)
        {
            // Port names compare case-insensitively, so "com3" and "COM3" match.
            return string.Equals(left.ComPort, right.ComPort, StringComparison.OrdinalIgnoreCase) &&
                   left.BaudRate == right.BaudRate;
        }

        private bool TryReadSettings(bool requireComPort, out DeviceConnectionSettings settings)
        {
            string comPort = ComPortTextBox.Text.Trim();
            string selectedBaudRateText = BaudRateComboBox.Text.Trim();

            if (requireComPort && string.IsNullOrWhiteSpace(comPort))
            {
                SetStatus("Enter a COM port before testing current settings.", GetThemeBrush("AppDangerBrush"));
                // The out value must be assigned on every path; both callers stop on false and do
                // not read it.
                settings = new DeviceConnectionSettings(comPort, 115200);
                return false;
            }

            if (!int.TryParse(selectedBaudRateText, out int baudRate) || baudRate <= 0)
            {
                SetStatus("Enter a valid positive baud rate.", GetThemeBrush("AppDangerBrush"));
                settings = new DeviceConnectionSettings(comPort, 115200);
                return false;
            }

            // Clears any earlier validation message once the input is valid.
            ClearStatus();
            settings = new DeviceConnectionSettings(comPort, baudRate);
            return true;
        }

        private void SetButtonsEnabled(bool isEnabled)
        {
            // All four buttons are disabled together while a test runs, so Save, Cancel or a
            // second test cannot start before the handler's finally block enables them again.
            ScanButton.IsEnabled = isEnabled;
            TestCurrentButton.IsEnabled = isEnabled;
            SaveButton.IsEnabled = isEnabled;
            CancelButton.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Logs the transcript and shows it with the log path. A scan (acceptSuccessfulResult) puts
        /// the port and baud it found into the fields, which Save then keeps.
        /// </summary>
        private void ShowConnectionTestResult(ConnectionTestResult result, bool acceptSuccessfulResult, DeviceConnectionSettings? originalSettings)
        {
            string logPath = AppLogService.WriteTranscript("connection-test", result.Output);
            TestOutputTextBox.Text = AppendLogPath(result.Output, logPath);

            // Success needs IsConnected and a non-null PortName. The pattern also binds the port
            // and baud used in the messages below.
            if (result is not { IsConnected: true, PortName: string portName, BaudRate: int baudRate })
            {
                SetStatus("No device answered. See the output below.", GetThemeBrush("AppDangerBrush"));
                return;
            }

            string status = $"Connected on {portName} at {baudRate} baud.";
            if (acceptSuccessfulResult)
            {
                ComPortTextBox.Text = portName;
                BaudRateComboBox.Text = baudRate.ToString();

                DeviceConnectionSettings foundSettings = new DeviceConnectionSettings(portName, baudRate);
                // The note is added only when the scan finds something other than what the fields
                // held before, for example fields COM3 at 115200 and a scan that finds COM5 at
                // 115200.
                if (originalSettings is null || !SettingsMatch(foundSettings, originalSettings))
                {
                    status += " Save keeps these new settings.";
                }
            }

            SetStatus(status, GetThemeBrush("AppSuccessBrush"));
        }

        private static string AppendLogPath(string output, string logPath)
        {
            // Trailing whitespace is trimmed so that exactly one blank line separates the output
            // from the log path line.
            return $"{output.TrimEnd()}{Environment.NewLine}{Environment.NewLine}Log file: {logPath}";
        }

        private void ClearStatus()
        {
            StatusTextBlock.Text = string.Empty;
        }

        private void SetStatus(string text, Brush foreground)
        {
            StatusTextBlock.Foreground = foreground;
            StatusTextBlock.Text = text;
        }

        private static Brush GetThemeBrush(string resourceKey)
        {
            // A missing key or a resource that is not a Brush falls back to Transparent instead of
            // throwing.
            return Application.Current.TryFindResource(resourceKey) as Brush ?? Brushes.Transparent;
        }
    }
}
