/*
 * Runs the settings window and the printing pipeline around one shared AppSettings instance. The
 * constructor loads the persisted values into that instance, fills the printer, size, offset and
 * orientation controls from it, and then starts a WebApiHost given the same instance. Each control
 * edit writes the parsed value back and immediately persists all settings. PrintService reads the
 * instance at the start of each job and prints each base64 PNG page as one label, centred on a
 * landscape A4 sheet, rotated for the orientation and shifted by the offset. Closing the window
 * first stops the host, waiting up to ten seconds.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Drawing.Printing; // Для работы с принтерами

namespace AllaVio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null means no host is running: StartStopButton_Click uses this to choose between
        /// starting and stopping, and every stop path sets it back to null.
        /// </summary>
        private WebApiHost? _webApiHost;
        private readonly string _listenUrl = "http://localhost:1234";
        /// <summary>
        /// Created once and never replaced, so the controls, the persisted settings and the
        /// WebApiHost all receive this same object.
        /// </summary>
        private readonly AppSettings _appSettings = new AppSettings();
        private CancellationTokenSource? _cancellationTokenSource;
        private const string OrientationLandscape = "Альбомный";
        private const string OrientationPortrait = "Книжный";
        private const string OrientationLandscape180 = "Альбомный 180";
        private const string OrientationPortrait180 = "Книжный 180";

        /// <summary>
        /// Order matters: InitializeComponent creates the controls, and settings are loaded before
        /// any control is filled because setting Text or SelectedItem raises change handlers that
        /// compare against and save _appSettings. The server is started last by calling the
        /// start/stop handler directly while _webApiHost is still null.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            LoadSettingsFromProperties(); // Загружаем настройки
            LoadPrinters(); // Загружаем список принтеров
            // Width text is set before height, so the size handler's TryParse on the still-empty
            // height box fails and nothing is saved; once height is set, both boxes parse (for
            // example "58.0" and "40.0"), equal the loaded 58 and 40, and again nothing is saved.
            LoadLabelSize(); // Загружаем размер этикетки
            LoadLabelOrientation(); // Загружаем ориентацию
            LoadLabelOffset(); // Загружаем смещение
            // Запускаем сервер при запуске
            StartStopButton_Click(null, new RoutedEventArgs());
        }

        // Загрузка настроек из Properties
        private void LoadSettingsFromProperties()
        {
            // Используем полный путь к классу Settings
            _appSettings.SelectedPrinterName = WBTools.Properties.Settings.Default.LastSelectedPrinterName;
            _appSettings.LabelWidthMm = WBTools.Properties.Settings.Default.LabelWidthMm;
            _appSettings.LabelHeightMm = WBTools.Properties.Settings.Default.LabelHeightMm;
            _appSettings.LabelOrientationString = WBTools.Properties.Settings.Default.LabelOrientationString;
            _appSettings.LabelOffsetXMm = WBTools.Properties.Settings.Default.LabelOffsetXMm;
            _appSettings.LabelOffsetYMm = WBTools.Properties.Settings.Default.LabelOffsetYMm;

            // Проверки на случай, если значения не установлены или некорректны
            if (string.IsNullOrEmpty(_appSettings.SelectedPrinterName))
            {
                _appSettings.SelectedPrinterName = string.Empty;
            }
            // A width or height that is zero or negative in storage is replaced by the 58 x 40
            // default; offsets are taken as stored, because zero and negative offsets are accepted
            // elsewhere.
            if (_appSettings.LabelWidthMm <= 0)
            {
                _appSettings.LabelWidthMm = 58; // Значение по умолчанию
            }
            if (_appSettings.LabelHeightMm <= 0)
            {
                _appSettings.LabelHeightMm = 40; // Значение по умолчанию
            }
            if (string.IsNullOrEmpty(_appSettings.LabelOrientationString))
            {
                // An enum name, the form GetDisplayStringFromSettings maps, so an empty stored
                // orientation is shown as "Книжная".
                _appSettings.LabelOrientationEnum = LabelOrientation.Portrait; // Значение по умолчанию
            }
        }

        // Сохранение настроек в Properties
        private void SaveSettingsToProperties()
        {
            // Используем полный путь к классу Settings
            WBTools.Properties.Settings.Default.LastSelectedPrinterName = _appSettings.SelectedPrinterName;
            WBTools.Properties.Settings.Default.LabelWidthMm = _appSettings.LabelWidthMm;
            WBTools.Properties.Settings.Default.LabelHeightMm = _appSettings.LabelHeightMm;
            WBTools.Properties.Settings.Default.LabelOrientationString = _appSettings.LabelOrientationString;
            WBTools.Properties.Settings.Default.LabelOffsetXMm = _appSettings.LabelOffsetXMm;
            WBTools.Properties.Settings.Default.LabelOffsetYMm = _appSettings.LabelOffsetYMm;
            // Save persists all six values at once, so a caller that changed one setting also
            // saves the others as they stand in _appSettings.
            WBTools.Properties.Settings.Default.Save();
        }

        // Загрузка ориентации этикетки в ComboBox
        private void LoadLabelOrientation()
        {
            // Загружаем строку из настроек и находим соответствующий элемент в ComboBox
            string orientationString = _appSettings.LabelOrientationString; // Уже загружено в LoadSettingsFromProperties
            // The stored string is normally an enum name such as "Portrait180"; it is mapped to
            // the visible item text, and unknown strings map to "Альбомная".
            string displayString = GetDisplayStringFromSettings(orientationString);

            // Находим элемент, содержимое которого совпадает с сохраненной строкой
            var selectedItem = LabelOrientationComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Content.ToString() == displayString);
            if (selectedItem != null)
            {
                // Selecting the item raises SelectionChanged, which calls SaveLabelOrientation;
                // that saves only if the item's settings string differs from the stored one.
                LabelOrientationComboBox.SelectedItem = selectedItem;
            }
            else
            {
                // Если не нашли, выставляем первый
                LabelOrientationComboBox.SelectedIndex = 0;
                SaveLabelOrientation(); // Сохраняем значение по умолчанию
            }
        }

        // Сохранение ориентации этикетки
        private void SaveLabelOrientation()
        {
            // With nothing selected, nothing is saved.
            if (LabelOrientationComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                string displayString = selectedItem.Content.ToString();
                // The item text is turned back into an enum name, the form LabelOrientationEnum
                // parses when PrintService reads it.
                string orientationString = GetSettingsStringFromDisplay(displayString);

                // Проверяем, изменилось ли значение перед сохранением
                if (_appSettings.LabelOrientationString != orientationString)
                {
                    _appSettings.LabelOrientationString = orientationString;
                    LogMessage($"Ориентация этикетки обновлена: {_appSettings.LabelOrientationEnum} (строка: {orientationString})");
                    SaveSettingsToProperties(); // Сохраняем в настройки
                }
            }
        }

        // Вспомогательные методы для конвертации между отображаемыми строками и строками настроек
        private string GetDisplayStringFromSettings(string settingsString)
        {
            // This switch and GetSettingsStringFromDisplay must stay exact inverses. They must
            // also match the XAML item texts and the LabelOrientation member names; any other text
            // falls through to landscape.
            switch (settingsString)
            {
                case "Landscape": return "Альбомная";
                case "Portrait": return "Книжная";
                case "Landscape180": return "Альбомная 180°";
                case "Portrait180": return "Книжная 180°";
                default: return "Альбомная"; // Значение по умолчанию
            }
        }

        private string GetSettingsStringFromDisplay(string displayString)
        {
            switch (displayString)
            {
                case "Альбомная": return "Landscape";
                case "Книжная": return "Portrait";
                case "Альбомная 180°": return "Landscape180";
                case "Книжная 180°": return "Portrait180";
                default: return "Landscape"; // Значение по умолчанию
            }
        }

        // Загрузка смещения этикетки в TextBox
        private void LoadLabelOffset()
        {
            // F1 keeps one decimal in the current culture, and setting Text raises the offset
            // handler. A stored X of 12.34 is therefore shown as "12.3". Once the Y box is filled,
            // the handler parses 12.3, sees it differs from 12.34, and saves 12.3.
            LabelOffsetXTextBox.Text = _appSettings.LabelOffsetXMm.ToString("F1");
            LabelOffsetYTextBox.Text = _appSettings.LabelOffsetYMm.ToString("F1");
        }

        // Сохранение смещения этикетки в Properties
        private void SaveLabelOffset()
        {
            // Unlike the size, there is no range check: zero and negative values are accepted, and
            // negative values move the label left or up from the centre.
            if (double.TryParse(LabelOffsetXTextBox.Text, out double offsetX))
            {
                if (double.TryParse(LabelOffsetYTextBox.Text, out double offsetY))
                {
                    // Проверяем, изменились ли значения перед сохранением
                    if (offsetX != _appSettings.LabelOffsetXMm || offsetY != _appSettings.LabelOffsetYMm)
                    {
                        _appSettings.LabelOffsetXMm = offsetX;
                        _appSettings.LabelOffsetYMm = offsetY;
                        LogMessage($"Смещение этикетки обновлено: X={_appSettings.LabelOffsetXMm} мм, Y={_appSettings.LabelOffsetYMm} мм");
                        SaveSettingsToProperties(); // Сохраняем в настройки
                    }
                }
                else
                {
                    MessageBox.Show("Введите корректное смещение Y (число).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("Введите корректное смещение X (число).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadPrinters()
        {
            // The list is rebuilt from scratch, so it reflects the printers installed at the
            // moment of the call.
            PrinterComboBox.Items.Clear();
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                PrinterComboBox.Items.Add(printer);
            }

            // Пытаемся восстановить сохраненный принтер
            if (PrinterComboBox.Items.Count > 0)
            {
                string savedPrinter = _appSettings.SelectedPrinterName;
                // The match ignores letter case, so a stored name that differs only in case still
                // selects the installed entry.
                var itemToSelect = PrinterComboBox.Items.Cast<string>().FirstOrDefault(p =>
                    string.Equals(p, savedPrinter, StringComparison.OrdinalIgnoreCase));

                if (itemToSelect != null)
                {
                    // Selecting raises PrinterComboBox_SelectionChanged, which copies the list's
                    // spelling of the name into the settings and saves them.
                    PrinterComboBox.SelectedItem = itemToSelect;
                }
                else
                {
                    // Если сохраненный не найден, выбираем первый
                    PrinterComboBox.SelectedIndex = 0;
                    // The first installed printer becomes the choice; setting SelectedIndex has
                    // already raised SelectionChanged and saved it. With no printers installed,
                    // nothing is selected and the stored name is kept.
                    _appSettings.SelectedPrinterName = PrinterComboBox.SelectedItem?.ToString() ?? string.Empty;
                }
            }
        }

        // Обработчик событий для автоматического сохранения размера этикетки при изменении текста
        private void LabelSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Проверяем, изменились ли значения перед сохранением
            if (LabelWidthTextBox != null && LabelHeightTextBox != null)
            {
                if (double.TryParse(LabelWidthTextBox.Text, out double newWidthMm) &&
                    double.TryParse(LabelHeightTextBox.Text, out double newHeightMm))
                {
                    // Intermediate text such as "0" parses and differs from the stored size, so it
                    // reaches SaveLabelSize, whose greater-than-zero check then shows a warning
                    // box.
                    if (newWidthMm != _appSettings.LabelWidthMm || newHeightMm != _appSettings.LabelHeightMm)
                    {
                        SaveLabelSize();
                    }
                }
            }
        }

        // Обработчик событий для автоматического сохранения смещения при изменении текста
        private void LabelOffsetTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Проверяем, изменились ли значения перед сохранением
            if (LabelOffsetXTextBox != null && LabelOffsetYTextBox != null)
            {
                // Every keystroke that yields a new numeric pair is saved and logged. With a dot
                // decimal separator, typing "-1.5" into X goes through these steps: "-" fails to
                // parse, "-1" saves -1, "-1." parses as the unchanged -1, and "-1.5" saves -1.5.
                if (double.TryParse(LabelOffsetXTextBox.Text, out double newOffsetX) &&
                    double.TryParse(LabelOffsetYTextBox.Text, out double newOffsetY))
                {
                    if (newOffsetX != _appSettings.LabelOffsetXMm || newOffsetY != _appSettings.LabelOffsetYMm)
                    {
                        SaveLabelOffset();
                    }
                }
            }
        }

        // Загрузка размера этикетки в TextBox
        private void LoadLabelSize()
        {
            LabelWidthTextBox.Text = _appSettings.LabelWidthMm.ToString("F1");
            LabelHeightTextBox.Text = _appSettings.LabelHeightMm.ToString("F1");
        }

        // Сохранение размера этикетки в Properties
        private void SaveLabelSize()
        {
            // Используем TryParse напрямую, так как XAML-биндинг может быть сложным для назначения
            if (double.TryParse(LabelWidthTextBox.Text, out double widthMm) && widthMm > 0)
            {
                if (double.TryParse(LabelHeightTextBox.Text, out double heightMm) && heightMm > 0)
                {
                    // Проверяем, изменились ли значения перед сохранением
                    if (widthMm != _appSettings.LabelWidthMm || heightMm != _appSettings.LabelHeightMm)
                    {
                        _appSettings.LabelWidthMm = widthMm;
                        _appSettings.LabelHeightMm = heightMm;
                        LogMessage($"Размер этикетки обновлен: {_appSettings.LabelWidthMm} x {_appSettings.LabelHeightMm} мм");
                        SaveSettingsToProperties(); // Сохраняем в настройки
                    }
                }
                else
                {
                    MessageBox.Show("Введите корректную высоту этикетки (число > 0).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("Введите корректную ширину этикетки (число > 0).", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Обработчик события для ComboBox ориентации
        private void LabelOrientationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs for the user's picks and also for the programmatic selection made in
            // LoadLabelOrientation.
            SaveLabelOrientation();
        }

        // Запуск или остановка сервера
        private async void StartStopButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_webApiHost == null)
            {
                // Запуск сервера
                _cancellationTokenSource = new CancellationTokenSource();
                _webApiHost = new WebApiHost(_listenUrl, _appSettings);
                // The host may raise this event off the UI thread; Dispatcher.Invoke moves the
                // call to the UI thread, where LogMessage's own Invoke runs inline.
                _webApiHost.LogMessage += (s, msg) =>
                    Dispatcher.Invoke(() => LogMessage(msg));

                try
                {
                    // This is an async void method, so a StartAsync failure is caught here and
                    // never reaches the caller.
                    await _webApiHost.StartAsync(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogMessage($"Ошибка запуска сервера: {ex.Message}");
                    // Resetting to null makes the next call try a fresh start.
                    _webApiHost.Dispose();
                    _webApiHost = null;
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            else
            {
                // Остановка сервера
                try
                {
                    await _webApiHost.StopAsync();
                }
                catch (Exception ex)
                {
                    LogMessage($"Ошибка остановки сервера: {ex.Message}");
                }
                finally
                {
                    // Host and token source are disposed and cleared whether or not StopAsync
                    // threw, so the next call starts from scratch.
                    _webApiHost?.Dispose();
                    _webApiHost = null;
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        private void LogMessage(string message)
        {
            // Prefixes local wall-clock time in 24-hour hours:minutes:seconds.
            string timestampedMessage = $"[{DateTime.Now:HH:mm:ss}] {message}";
            // Callable from any thread; Invoke waits until the UI thread has added the line.
            Dispatcher.Invoke(() =>
            {
                LogListBox.Items.Add(timestampedMessage);
                // ^1 is the entry just added; scrolling to it keeps the newest message visible.
                LogListBox.ScrollIntoView(LogListBox.Items[^1]);
            });
        }

        private void RefreshPrintersButton_Click(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
        }

        private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items.Clear in LoadPrinters leaves no selection; the stored name is kept for the
            // new list to match.
            if (PrinterComboBox.SelectedItem == null) return;
            string selected = PrinterComboBox.SelectedItem?.ToString() ?? string.Empty;
            _appSettings.SelectedPrinterName = selected;
            LogMessage($"Выбран принтер: {selected}");
            // Saves on every new selection, including those made by LoadPrinters.
            SaveSettingsToProperties(); // Сохраняем в настройки при выборе принтера
        }

        // Остановка сервера перед закрытием окна
        private async void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_webApiHost != null)
            {
                // The first close is cancelled so the asynchronous stop can be awaited. Close() at
                // the end then runs this handler again; because _webApiHost is null by then, the
                // second close goes through.
                e.Cancel = true;
                try
                {
                    using (var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    {
                        Task stopTask = _webApiHost.StopAsync();
                        // The infinite Task.Delay finishes only when the 10-second token fires,
                        // ending as canceled. WhenAny returns it without throwing, so the outcome
                        // is told apart by which task came back.
                        Task completedTask = await Task.WhenAny(stopTask, Task.Delay(Timeout.Infinite, timeoutSource.Token));
                        if (completedTask == stopTask)
                        {
                            // Awaiting the finished stop task rethrows any stop failure into the
                            // catch below.
                            await stopTask;
                            LogMessage("Web API успешно остановлен.");
                        }
                        else
                        {
                            // On timeout the stop task is no longer awaited; the host is still
                            // disposed in finally.
                            LogMessage("Таймаут остановки Web API.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"Ошибка при остановке сервера перед закрытием: {ex.Message}");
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

    // Основной сервис печати PNG
    public class PrintService
    {
        /// <summary>
        /// Read at every print call rather than copied in the constructor, so settings edits apply
        /// to the next job.
        /// </summary>
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Optional: every log call uses ?., so a null callback silently drops messages.
        /// </summary>
        private Action<string>? _logCallback;

        public PrintService(AppSettings appSettings, Action<string>? logCallback)
        {
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _logCallback = logCallback;
        }

        /// <summary>
        /// Prints every entry of pages as one sheet in a single job. The method contains no await,
        /// so it runs to the end synchronously, including the blocking Print call, and returns an
        /// already finished task. It returns false for empty input, no printer name, a printer that
        /// is not installed, or an exception anywhere, including a page error, which also ends the
        /// job.
        /// </summary>
        public async Task<bool> PrintPngAsync(List<AllaVio.Controllers.PrintController.PngPageData> pages, string filename)
        {
            if (pages == null || !pages.Any())
            {
                _logCallback?.Invoke("Ошибка: Получены пустые данные PNG.");
                return false;
            }

            // Settings are copied into locals once, so every page of this job uses the same values
            // even if they are edited during printing.
            string printerName = _appSettings.SelectedPrinterName;
            double labelWidthMm = _appSettings.LabelWidthMm;
            double labelHeightMm = _appSettings.LabelHeightMm;
            LabelOrientation labelOrientation = _appSettings.LabelOrientationEnum;
            double labelOffsetXMm = _appSettings.LabelOffsetXMm; // Получаем смещение X из настроек
            double labelOffsetYMm = _appSettings.LabelOffsetYMm; // Получаем смещение Y из настроек

            _logCallback?.Invoke($"Попытка печати на принтер: '{printerName}', размер: {labelWidthMm}x{labelHeightMm} мм, ориентация: {labelOrientation}, смещение: X={labelOffsetXMm}, Y={labelOffsetYMm} мм");

            if (string.IsNullOrEmpty(printerName))
            {
                _logCallback?.Invoke("Ошибка: Принтер не выбран в настройках.");
                return false;
            }

            try
            {
                using (var printDocument = new PrintDocument())
                {
                    // A null filename falls back to a fixed document title.
                    printDocument.DocumentName = filename ?? "Документ из AllaVio";
                    printDocument.PrinterSettings.PrinterName = printerName;

                    // The name must equal an installed printer's name, ignoring case.
                    if (!IsPrinterAvailable(printerName))
                    {
                        _logCallback?.Invoke($"Ошибка: Принтер '{printerName}' недоступен или не найден.");
                        return false;
                    }

                    // Установка размера бумаги на A4 и fixed
                    printDocument.DefaultPageSettings.Landscape = true; // Альбомная ориентация

                    // Находим и устанавливаем бумагу A4
                    var a4PaperSize = printDocument.PrinterSettings.PaperSizes
                        .Cast<PaperSize>()
                        .FirstOrDefault(ps => ps.Kind == PaperKind.A4);

                    // If the printer lists no A4 size, its default paper stays and the label is
                    // centred on that sheet instead.
                    if (a4PaperSize != null)
                    {
                        printDocument.DefaultPageSettings.PaperSize = a4PaperSize;
                        _logCallback?.Invoke("Установлен размер бумаги A4.");
                    }
                    else
                    {
                        _logCallback?.Invoke($"Предупреждение: Размер бумаги A4 не найден для принтера '{printerName}'. Используется размер по умолчанию.");
                    }

                    // Минимальные поля
                    printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // Zero margins make MarginBounds cover the whole page, so the fit check and
                    // the centring use the full sheet.
                    _logCallback?.Invoke("Установлены минимальные поля.");

                    _logCallback?.Invoke($"Настройка печати на принтер: {printerName}, ориентация: Альбомная (PrintDocument), бумага: {printDocument.DefaultPageSettings.PaperSize?.PaperName}, поля: {printDocument.DefaultPageSettings.Margins}");

                    // Печать происходит синхронно в обработчике
                    int currentPageIndex = 0;
                    bool pageFailed = false;
                    // The handler captures currentPageIndex; Print raises PrintPage repeatedly,
                    // and each call draws pages[currentPageIndex] and then advances the index.
                    printDocument.PrintPage += (sender, e) =>
                    {
                        try
                        {
                            if (currentPageIndex < pages.Count)
                            {
                                var pageData = pages[currentPageIndex];
                                _logCallback?.Invoke($"Печать страницы {currentPageIndex + 1} из {pages.Count}, размер: {labelWidthMm}x{labelHeightMm} мм, ориентация: {labelOrientation}, смещение: X={labelOffsetXMm}, Y={labelOffsetYMm} мм");
                                _logCallback?.Invoke($"Размеры Graphics (DPI): {e.Graphics.DpiX}x{e.Graphics.DpiY}");
                                _logCallback?.Invoke($"Размеры PageBounds (без учета полей): {e.PageBounds.Width}x{e.PageBounds.Height} пикс");
                                _logCallback?.Invoke($"Размеры MarginBounds (с учетом полей): {e.MarginBounds.Width}x{e.MarginBounds.Height} пикс");

                                // Data must be base64 of an image; a bad string or bad image
                                // throws here and is caught below, which ends the job.
                                using (var ms = new MemoryStream(Convert.FromBase64String(pageData.Data)))
                                using (var originalImage = System.Drawing.Image.FromStream(ms))
                                {
                                    // Определяем фактические размеры этикетки на основе ориентации
                                    double actualLabelWidthMm = labelWidthMm;
                                    double actualLabelHeightMm = labelHeightMm;
                                    System.Drawing.RotateFlipType rotateFlip = System.Drawing.RotateFlipType.RotateNoneFlipNone;

                                    // The box is 58 x 40 mm for a 58 x 40 label in Landscape, with
                                    // no rotation. Landscape180 keeps the same box and turns the
                                    // image 180°. Portrait makes the box 40 mm wide and 58 mm tall
                                    // and turns the image 270° clockwise. Portrait180 uses the
                                    // same swapped box and turns 90°.
                                    switch (labelOrientation)
                                    {
                                        case LabelOrientation.Landscape:
                                            // Размеры остаются как заданы
                                            rotateFlip = System.Drawing.RotateFlipType.RotateNoneFlipNone; // Без поворота
                                            break;
                                        case LabelOrientation.Portrait:
                                            // Размеры меняются местами
                                            actualLabelWidthMm = labelHeightMm;
                                            actualLabelHeightMm = labelWidthMm;
                                            rotateFlip = System.Drawing.RotateFlipType.Rotate270FlipNone; // Поворот на 270 градусов
                                            break;
                                        case LabelOrientation.Landscape180:
                                            // Размеры остаются как заданы
                                            rotateFlip = System.Drawing.RotateFlipType.Rotate180FlipNone; // Поворот на 180 градусов
                                            break;
                                        case LabelOrientation.Portrait180:
                                            // Размеры меняются местами
                                            actualLabelWidthMm = labelHeightMm;
                                            actualLabelHeightMm = labelWidthMm;
                                            rotateFlip = System.Drawing.RotateFlipType.Rotate90FlipNone; // Поворот на 90 градусов
                                            break;
                                    }

                                    // Создаем копию изображения для безопасного поворота
                                    var imageToDraw = new System.Drawing.Bitmap(originalImage.Width, originalImage.Height);
                                    using (var g = System.Drawing.Graphics.FromImage(imageToDraw))
                                    {
                                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                        g.DrawImage(originalImage, 0, 0, originalImage.Width, originalImage.Height);
                                    }
                                    // The copy has the source's pixel size and is rotated in
                                    // place, so a 90° or 270° turn swaps its pixel width and
                                    // height. The original image stays bound to its still-open
                                    // stream.
                                    imageToDraw.RotateFlip(rotateFlip);

                                    // The page is drawn in hundredths of an inch, like MarginBounds, and an inch
                                    // is 25.4 mm: a 58 mm width gives 58 * 100 / 25.4 ≈ 228.3.
                                    double mmToPageUnitsX = 100 / 25.4;
                                    double mmToPageUnitsY = 100 / 25.4;

                                    // Рассчитываем размер этикетки в сотых долях дюйма на основе фактических (с учетом ориентации)
                                    double scaledWidth = actualLabelWidthMm * mmToPageUnitsX;
                                    double scaledHeight = actualLabelHeightMm * mmToPageUnitsY;

                                    _logCallback?.Invoke($"Рассчитанный размер этикетки для печати (с учетом ориентации): {scaledWidth}x{scaledHeight} пикс");

                                    // Масштабирование, если этикетка больше области печати (с учетом полей)
                                    double scaleX = e.MarginBounds.Width / scaledWidth;
                                    double scaleY = e.MarginBounds.Height / scaledHeight;
                                    double scale = Math.Min(scaleX, scaleY);

                                    if (scale < 1.0)
                                    {
                                        scaledWidth *= scale;
                                        scaledHeight *= scale;
                                        _logCallback?.Invoke($"Этикетка масштабирована до {scaledWidth}x{scaledHeight} пикс для помещения в область.");
                                    }
                                    else
                                    {
                                        _logCallback?.Invoke("Этикетка помещается без масштабирования.");
                                    }

                                    // Центрируем этикетку на листе A4
                                    // Учитываем поля
                                    double centeredX = e.MarginBounds.Left + (e.MarginBounds.Width - scaledWidth) / 2;
                                    double centeredY = e.MarginBounds.Top + (e.MarginBounds.Height - scaledHeight) / 2;
                                    _logCallback?.Invoke($"Координаты центра: x={centeredX}, y={centeredY}");

                                    // Рассчитываем смещение в сотых долях дюйма на основе смещения в мм
                                    double offsetX = labelOffsetXMm * mmToPageUnitsX;
                                    double offsetY = labelOffsetYMm * mmToPageUnitsY;
                                    _logCallback?.Invoke($"Смещение (пикс): x={offsetX}, y={offsetY}");

                                    double finalDrawX = centeredX + offsetX;
                                    double finalDrawY = centeredY + offsetY;
                                    // The rotated image is stretched to exactly this box, whatever
                                    // its own aspect ratio. The int casts truncate position and
                                    // size, so 352.8 becomes 352.
                                    _logCallback?.Invoke($"Координаты для рисования (с учетом смещения): x={finalDrawX}, y={finalDrawY}");

                                    // Рисуем повернутое изображение этикетки
                                    e.Graphics.DrawImage(
                                        imageToDraw,
                                        (int)finalDrawX, // Используем скорректированные координаты
                                        (int)finalDrawY, // Используем скорректированные координаты
                                        (int)scaledWidth,
                                        (int)scaledHeight);

                                    // Освобождаем память
                                    imageToDraw.Dispose();

                                    currentPageIndex++;
                                    // True makes Print raise PrintPage again for the next entry;
                                    // false ends the job after this sheet.
                                    e.HasMorePages = currentPageIndex < pages.Count;
                                }
                            }
                            else
                            {
                                e.HasMorePages = false;
                            }
                        }
                        catch (Exception exPage)
                        {
                            _logCallback?.Invoke($"Ошибка рендеринга/печати страницы {currentPageIndex + 1}: {exPage.Message}");
                            // An error on any page ends the job; sheets already produced stay in
                            // it, and the method reports failure.
                            pageFailed = true;
                            e.HasMorePages = false;
                        }
                    };

                    // Blocks until PrintPage has run for every page, or until the handler sets
                    // HasMorePages to false.
                    printDocument.Print();

                    _logCallback?.Invoke($"Печать документа '{printDocument.DocumentName}' на принтер '{printerName}' завершена.");
                    return !pageFailed;
                }
            }
            catch (Exception ex)
            {
                _logCallback?.Invoke($"Ошибка при обработке или печати PNG: {ex.Message}");
                return false;
            }
        }

        private bool IsPrinterAvailable(string printerName)
        {
            // Linear search over installed names, ignoring case, the same rule LoadPrinters uses.
            foreach (var printer in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(printer.ToString(), printerName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
