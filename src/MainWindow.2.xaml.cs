/*
 * Runs the main window. At construction it copies stored settings into one AppSettings object,
 * fills the printer, size, orientation and offset controls from it, and starts a local web API
 * host that is handed the same object, so later edits in the window are visible to the host.
 * Control events write changes back into that object and persist the whole set. The start/stop
 * button treats a null host field as stopped. Closing first stops a running host, waiting at most
 * ten seconds.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace AllaVio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null whenever the server is stopped; StartStopButton_Click uses this to choose between
        /// starting and stopping.
        /// </summary>
        private WebApiHost? _webApiHost;
        private CancellationTokenSource? _cancellationTokenSource;
        private readonly string _listenUrl = "http://localhost:1234";
        
        // Строковые константы для закрепления в настройках
        private const string OrientationLandscape = "Альбомный";
        private const string OrientationPortrait = "Книжный";
        private const string OrientationLandscape180 = "Альбомный 180";
        private const string OrientationPortrait180 = "Книжный 180";

        /// <summary>
        /// The single settings instance shared by the controls and the host;
        /// LoadSettingsFromProperties overwrites its built-in defaults.
        /// </summary>
        private readonly AppSettings _appSettings = new();

        /// <summary>
        /// Settings must be read before the Load methods run, because each of them fills its
        /// controls from _appSettings. The last call reuses the button handler with a null sender,
        /// so the window opens with the server already started unless that start fails.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            LoadSettingsFromProperties();
            LoadPrinters();
            LoadLabelSize();
            LoadLabelOrientation();
            LoadLabelOffset();
            StartStopButton_Click(null, new RoutedEventArgs());
        }

        /// <summary>
        /// Copies every stored value, then repairs only unusable sizes: a width or height of zero
        /// or less becomes 58 or 40 mm. Offsets are kept as stored, negative values included.
        /// </summary>
        private void LoadSettingsFromProperties()
        {
            _appSettings.SelectedPrinterName = WBTools.Properties.Settings.Default.LastSelectedPrinterName;
            _appSettings.LabelWidthMm = WBTools.Properties.Settings.Default.LabelWidthMm;
            _appSettings.LabelHeightMm = WBTools.Properties.Settings.Default.LabelHeightMm;
            _appSettings.LabelOrientationString = WBTools.Properties.Settings.Default.LabelOrientationString;
            _appSettings.LabelOffsetXMm = WBTools.Properties.Settings.Default.LabelOffsetXMm;
            _appSettings.LabelOffsetYMm = WBTools.Properties.Settings.Default.LabelOffsetYMm;
            
            if (string.IsNullOrEmpty(_appSettings.SelectedPrinterName))
                _appSettings.SelectedPrinterName = string.Empty;
            if (_appSettings.LabelWidthMm <= 0)
                _appSettings.LabelWidthMm = 58;
            if (_appSettings.LabelHeightMm <= 0)
                _appSettings.LabelHeightMm = 40;
            // An enum name, so a fresh install shows the portrait item.
            if (string.IsNullOrEmpty(_appSettings.LabelOrientationString))
                _appSettings.LabelOrientationEnum = LabelOrientation.Portrait;
        }

        /// <summary>
        /// Writes all six values and calls Save, so any single change also persists values changed
        /// only in memory, such as a fallback printer chosen by LoadPrinters.
        /// </summary>
        private void SaveSettingsToProperties()
        {
            WBTools.Properties.Settings.Default.LastSelectedPrinterName = _appSettings.SelectedPrinterName;
            WBTools.Properties.Settings.Default.LabelWidthMm = _appSettings.LabelWidthMm;
            WBTools.Properties.Settings.Default.LabelHeightMm = _appSettings.LabelHeightMm;
            WBTools.Properties.Settings.Default.LabelOrientationString = _appSettings.LabelOrientationString;
            WBTools.Properties.Settings.Default.LabelOffsetXMm = _appSettings.LabelOffsetXMm;
            WBTools.Properties.Settings.Default.LabelOffsetYMm = _appSettings.LabelOffsetYMm;
            WBTools.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Goes from the stored enum name to its display text, then looks for a combo item whose
        /// content equals that text exactly. If no item matches, the first item is selected and
        /// SaveLabelOrientation stores whatever name that item maps back to.
        /// </summary>
        private void LoadLabelOrientation()
        {
            string settingsString = _appSettings.LabelOrientationString;
            string displayString = GetDisplayStringFromSettings(settingsString);
            
            var selectedItem = LabelOrientationComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(item => item.Content.ToString() == displayString);
                
            if (selectedItem != null)
                LabelOrientationComboBox.SelectedItem = selectedItem;
            else
            {
                LabelOrientationComboBox.SelectedIndex = 0;
                SaveLabelOrientation();
            }
        }

        /// <summary>
        /// Saves only when the mapped name differs from the stored one, so reselecting the current
        /// orientation neither logs nor writes. Nothing happens while the selection is not a
        /// ComboBoxItem.
        /// </summary>
        private void SaveLabelOrientation()
        {
            if (LabelOrientationComboBox.SelectedItem is ComboBoxItem item)
            {
                string displayString = item.Content.ToString()!;
                string settingsString = GetSettingsStringFromDisplay(displayString);
                if (settingsString != _appSettings.LabelOrientationString)
                {
                    _appSettings.LabelOrientationString = settingsString;
                    LogMessage($"Ориентация этикетки обновлена: {_appSettings.LabelOrientationEnum} (строка: {settingsString})");
                    SaveSettingsToProperties();
                }
            }
        }

        /// <summary>
        /// Inverse of GetSettingsStringFromDisplay for the four known names; any other stored value
        /// shows as landscape. The returned texts must equal the combo items' content character for
        /// character, degree sign included, or LoadLabelOrientation finds no match.
        /// </summary>
        private string GetDisplayStringFromSettings(string settingsString)
        {
            switch (settingsString)
            {
                case "Landscape": return "Альбомная";
                case "Portrait": return "Книжная";
                case "Landscape180": return "Альбомная 180°";
                case "Portrait180": return "Книжная 180°";
                default: return "Альбомная";
            }
        }

        /// <summary>
        /// The returned names must match LabelOrientation member names, because AppSettings parses
        /// them back into the enum; an unknown display text is stored as Landscape.
        /// </summary>
        private string GetSettingsStringFromDisplay(string displayString)
        {
            switch (displayString)
            {
                case "Альбомная": return "Landscape";
                case "Книжная": return "Portrait";
                case "Альбомная 180°": return "Landscape180";
                case "Книжная 180°": return "Portrait180";
                default: return "Landscape";
            }
        }

        /// <summary>
        /// F1 shows one decimal place, so an offset stored with more decimals appears rounded in
        /// the box.
        /// </summary>
        private void LoadLabelOffset()
        {
            LabelOffsetXTextBox.Text = _appSettings.LabelOffsetXMm.ToString("F1");
            LabelOffsetYTextBox.Text = _appSettings.LabelOffsetYMm.ToString("F1");
        }

        /// <summary>
        /// Both boxes must parse before anything changes, so an invalid Y also leaves a valid new X
        /// unsaved. Zero and negative offsets are accepted. Parsing uses the current culture, the
        /// same one F1 formatting uses.
        /// </summary>
        private void SaveLabelOffset()
        {
            if (!double.TryParse(LabelOffsetXTextBox.Text, out double newOffsetX))
            {
                MessageBox.Show("Введите корректное смещение X (число).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            if (!double.TryParse(LabelOffsetYTextBox.Text, out double newOffsetY))
            {
                MessageBox.Show("Введите корректное смещение Y (число).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            if (newOffsetX != _appSettings.LabelOffsetXMm || newOffsetY != _appSettings.LabelOffsetYMm)
            {
                _appSettings.LabelOffsetXMm = newOffsetX;
                _appSettings.LabelOffsetYMm = newOffsetY;
                LogMessage($"Смещение этикетки обновлено: X={_appSettings.LabelOffsetXMm} мм, Y={_appSettings.LabelOffsetYMm} мм");
                SaveSettingsToProperties();
            }
        }

        /// <summary>
        /// Rebuilds the list and reselects the stored name with a case-insensitive match. If that
        /// printer is gone, the first one is chosen and written to _appSettings only; this method
        /// does not save it. With no printers installed, the list stays empty and the stored name
        /// is left unchanged.
        /// </summary>
        private void LoadPrinters()
        {
            PrinterComboBox.Items.Clear();
            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                PrinterComboBox.Items.Add(p);
            }
            if (PrinterComboBox.Items.Count > 0)
            {
                string saved = _appSettings.SelectedPrinterName;
                string? match = PrinterComboBox.Items.Cast<string>()
                    .FirstOrDefault(p => string.Equals(p, saved, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    PrinterComboBox.SelectedItem = match;
                else
                {
                    PrinterComboBox.SelectedIndex = 0;
                    _appSettings.SelectedPrinterName = PrinterComboBox.SelectedItem?.ToString() ?? string.Empty;
                }
            }
        }

        private void LabelSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The fields are null until InitializeComponent has assigned both boxes. Text that
            // does not parse, such as a half-typed number, is ignored silently.
            if (LabelWidthTextBox == null || LabelHeightTextBox == null) return;
            if (double.TryParse(LabelWidthTextBox.Text, out double newWidth) &&
                double.TryParse(LabelHeightTextBox.Text, out double newHeight))
            {
                // A changed value of zero or less still goes to SaveLabelSize, which shows the
                // warning and keeps the stored size.
                if (newWidth != _appSettings.LabelWidthMm || newHeight != _appSettings.LabelHeightMm)
                    SaveLabelSize();
            }
        }

        private void LabelOffsetTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only text that parses in both boxes reaches SaveLabelOffset, so its warning boxes
            // cannot appear from this path.
            if (LabelOffsetXTextBox == null || LabelOffsetYTextBox == null) return;
            if (double.TryParse(LabelOffsetXTextBox.Text, out double newOffsetX) &&
                double.TryParse(LabelOffsetYTextBox.Text, out double newOffsetY))
            {
                if (newOffsetX != _appSettings.LabelOffsetXMm || newOffsetY != _appSettings.LabelOffsetYMm)
                    SaveLabelOffset();
            }
        }

        private void LoadLabelSize()
        {
            LabelWidthTextBox.Text = _appSettings.LabelWidthMm.ToString("F1");
            LabelHeightTextBox.Text = _appSettings.LabelHeightMm.ToString("F1");
        }

        /// <summary>
        /// Checks width first, then height, each as a number above zero, and stops at the first
        /// failure. Example: width 60 with height 0 shows the height warning and keeps the old 58 x
        /// 40. A valid pair that differs is logged and saved in one write.
        /// </summary>
        private void SaveLabelSize()
        {
            if (!double.TryParse(LabelWidthTextBox.Text, out double newWidth) || newWidth <= 0)
            {
                MessageBox.Show("Введите корректную ширину этикетки (число > 0).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!double.TryParse(LabelHeightTextBox.Text, out double newHeight) || newHeight <= 0)
            {
                MessageBox.Show("Введите корректную высоту этикетки (число > 0).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (newWidth != _appSettings.LabelWidthMm || newHeight != _appSettings.LabelHeightMm)
            {
                _appSettings.LabelWidthMm = newWidth;
                _appSettings.LabelHeightMm = newHeight;
                LogMessage($"Размер этикетки обновлен: {_appSettings.LabelWidthMm} x {_appSettings.LabelHeightMm} мм");
                SaveSettingsToProperties();
            }
        }

        private void LabelOrientationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveLabelOrientation();
        }

        /// <summary>
        /// The host field is assigned before the first await, so a click while StartAsync is still
        /// running already takes the stop branch.
        /// </summary>
        private async void StartStopButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_webApiHost == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                _webApiHost = new WebApiHost(_listenUrl, _appSettings);
                _webApiHost.LogMessage += (s, msg) => Dispatcher.Invoke(() => LogMessage(msg));
                try
                {
                    await _webApiHost.StartAsync(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogMessage("Ошибка запуска сервера: " + ex.Message);
                    // A failed start leaves both fields null again, so the next click retries a
                    // fresh start.
                    _webApiHost.Dispose();
                    _webApiHost = null;
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            else
            {
                // StopAsync gets no cancellation token, so this waits as long as the host takes.
                // The finally block clears both fields even when stopping throws, so the next
                // click starts a new host.
                try
                {
                    await _webApiHost.StopAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    LogMessage("Ошибка остановки сервера: " + ex.Message);
                }
                finally
                {
                    _webApiHost?.Dispose();
                    _webApiHost = null;
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke lets any thread call this, and the caller blocks until the UI thread
        /// has added the line. The list then scrolls to its last item, which exists because one was
        /// just added.
        /// </summary>
        private void LogMessage(string message)
        {
            string timestamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
            Dispatcher.Invoke(() =>
            {
                LogListBox.Items.Add(timestamped);
                LogListBox.ScrollIntoView(LogListBox.Items[LogListBox.Items.Count - 1]);
            });
        }

        private void RefreshPrintersButton_Click(object sender, RoutedEventArgs e) => LoadPrinters();

        private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items.Clear in LoadPrinters leaves no selection; the stored name is kept.
            if (PrinterComboBox.SelectedItem == null) return;
            string selected = PrinterComboBox.SelectedItem?.ToString() ?? string.Empty;
            _appSettings.SelectedPrinterName = selected;
            LogMessage($"Выбран принтер: {selected}");
            SaveSettingsToProperties();
        }

        /// <summary>
        /// While a host is running, the first close is cancelled, the host is stopped, and Close is
        /// called again. On that second call the field is null, so the handler leaves Cancel
        /// untouched and the window closes.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_webApiHost != null)
            {
                e.Cancel = true;
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var stopTask = _webApiHost.StopAsync(CancellationToken.None);
                    // The delay never ends on its own; the cts token cancels it after ten seconds,
                    // and WhenAny returns that cancelled task without throwing. Example: a stop
                    // taking twelve seconds logs the timeout at ten, and finally disposes the host
                    // anyway.
                    var completedTask = await Task.WhenAny(stopTask, Task.Delay(Timeout.Infinite, cts.Token));
                    if (completedTask == stopTask)
                    {
                        // Awaiting the finished task rethrows any error from StopAsync, which the
                        // catch below logs.
                        await stopTask;
                        LogMessage("Web API успешно остановлен.");
                    }
                    else
                    {
                        LogMessage("Таймаут остановки Web API.");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Ошибка при остановке сервера перед закрытием: " + ex.Message);
                }
                finally
                {
                    _webApiHost?.Dispose();
                    _webApiHost = null;
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
                Close();
            }
        }
    }
}
