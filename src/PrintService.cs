/*
 * Prints base64-encoded PNG pages as labels on the selected printer, reading printer name, size,
 * orientation and offset from the shared AppSettings once per job. PrintPngAsync derives paper
 * dimensions and an image rotation from the orientation, matches them to a printer paper size or
 * builds a custom one, then lets PrintDocument call its PrintPage handler once per page. Each page
 * is decoded, rotated and stretched over the page area, shifted by the offset. Progress goes
 * through Log to the console, an optional callback and a text file.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text.Json;
using AllaVio.Controllers;

namespace AllaVio
{
    public class PrintService
    {
        private readonly AppSettings _appSettings;
        private Action<string>? _logCallback;

        public PrintService(AppSettings appSettings, Action<string>? logCallback)
        {
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _logCallback = logCallback;
        }

        // Получить DPI принтера
        private int GetPrinterDpi(PrintDocument printDocument)
        {
            // A custom resolution with a positive X returns that value. Otherwise the resolution
            // kind picks a fixed number, and any other kind or any exception gives 203.
            // PrintPngAsync only logs the result.
            try
            {
                var resolution = printDocument.PrinterSettings.DefaultPageSettings.PrinterResolution;
                
                // Проверка на Custom resolution
                if (resolution.Kind == PrinterResolutionKind.Custom && resolution.X > 0)
                {
                    return resolution.X;
                }
                
                // Стандартные DPI для термопринтеров
                return resolution.Kind switch
                {
                    PrinterResolutionKind.High => 600,
                    PrinterResolutionKind.Medium => 300,
                    PrinterResolutionKind.Low => 180,
                    _ => 203 // По умолчанию
                };
            }
            catch
            {
                return 203; // По умолчанию для термопринтера
            }
        }

        // Установка размера бумаги для этикетки
        private bool SetLabelPaperSize(PrintDocument printDocument, double widthMm, double heightMm)
        {
            // Takes the first printer paper size within 3 mm of the target in both width and
            // height, without trying the swapped orientation; otherwise it builds a custom size.
            // Example: 58 x 40 mm matches a 225 x 150 size (57.15 x 38.1 mm); with none close
            // enough, it becomes 228 x 157 hundredths of an inch. PrintPngAsync keeps printing
            // whatever this returns.
            try
            {
                double targetWidth = widthMm;
                double targetHeight = heightMm;

                foreach (PaperSize paperSize in printDocument.PrinterSettings.PaperSizes)
                {
                    // PaperSize в сотых дюйма
                    double paperWidthMm = paperSize.Width * 25.4 / 100.0;
                    double paperHeightMm = paperSize.Height * 25.4 / 100.0;

                    if (Math.Abs(paperWidthMm - targetWidth) < 3 && Math.Abs(paperHeightMm - targetHeight) < 3)
                    {
                        printDocument.DefaultPageSettings.PaperSize = paperSize;
                        Log($"✓ Найден размер: {paperSize.PaperName} ({paperWidthMm:F1}x{paperHeightMm:F1} мм)");
                        return true;
                    }
                }

                // Создаём кастомный размер
                int widthHundredths = (int)Math.Round(targetWidth / 25.4 * 100);
                int heightHundredths = (int)Math.Round(targetHeight / 25.4 * 100);

                var customSize = new PaperSize(
                    $"CustomLabel_{targetWidth}x{targetHeight}",
                    widthHundredths,
                    heightHundredths
                );

                printDocument.DefaultPageSettings.PaperSize = customSize;
                Log($"✓ Создан размер: {targetWidth}x{targetHeight} мм ({widthHundredths}x{heightHundredths} сотых дюйма)");

                return true;
            }
            catch (Exception ex)
            {
                Log($"⚠ Ошибка установки размера: {ex.Message}");
                return false;
            }
        }

        private void Log(string message)
        {
            // Выводим в консоль для диагностики
            Console.WriteLine($"[PrintService] {message}");
            // The callback is optional. The file path is relative, so it resolves against the
            // process's current directory.
            _logCallback?.Invoke(message);
            
            // Сохраняем в файл для проверки
            File.AppendAllText("print_log.txt", $"[{DateTime.Now:HH:mm:ss}] {message}\n");
        }

        /// <summary>
        /// Returns false for empty input, when no printer is selected, when the printer is missing,
        /// or on any exception. A rendering error also stops further pages.
        /// </summary>
        public async Task<bool> PrintPngAsync(List<PrintController.PngPageData>? pages, string filename)
        {
            // The method has no await, so the whole job, Print included, runs on the calling
            // thread before the task is returned.
            if (pages == null || !pages.Any())
            {
                Log("❌ Ошибка: Пустые данные PNG.");
                return false;
            }

            // Each setting is copied once, so changes made in the window during the job do not
            // affect its pages.
            string printerName = _appSettings.SelectedPrinterName;
            double labelWidthMm = _appSettings.LabelWidthMm;
            double labelHeightMm = _appSettings.LabelHeightMm;
            LabelOrientation orientation = _appSettings.LabelOrientationEnum;
            double labelOffsetXMm = _appSettings.LabelOffsetXMm;
            double labelOffsetYMm = _appSettings.LabelOffsetYMm;

            Log("========================================");
            Log($"🖨 ПЕЧАТЬ: '{printerName}'");
            Log($"📏 Размер этикетки: {labelWidthMm}x{labelHeightMm} мм");
            Log($"🔄 Ориентация: {orientation}");
            Log($"📍 Смещение: X={labelOffsetXMm}, Y={labelOffsetYMm} мм");
            Log("========================================");

            if (string.IsNullOrEmpty(printerName))
            {
                Log("❌ Принтер не выбран.");
                return false;
            }

            try
            {
                using PrintDocument printDocument = new PrintDocument();
                printDocument.DocumentName = filename ?? "AllaVio_Label";
                printDocument.PrinterSettings.PrinterName = printerName;

                // Uses the same case-insensitive comparison as LoadPrinters when it restores the
                // stored name.
                if (!IsPrinterAvailable(printerName))
                {
                    Log($"❌ Принтер '{printerName}' недоступен.");
                    return false;
                }

                // Только портретная ориентация
                printDocument.DefaultPageSettings.Landscape = false;

                // Определяем размеры бумаги и поворот
                RotateFlipType rotation = RotateFlipType.RotateNoneFlipNone;
                double paperWidth, paperHeight;

                // The portrait variants swap width and height and rotate the image to match.
                // Example: a 58 x 40 mm label in Portrait gives 40 x 58 mm paper and a 270°
                // clockwise turn. Portrait180 uses the same paper but turns 90° clockwise, the
                // opposite way.
                switch (orientation)
                {
                    case LabelOrientation.Landscape:
                        paperWidth = labelWidthMm;
                        paperHeight = labelHeightMm;
                        rotation = RotateFlipType.RotateNoneFlipNone;
                        break;
                    case LabelOrientation.Portrait:
                        paperWidth = labelHeightMm;
                        paperHeight = labelWidthMm;
                        rotation = RotateFlipType.Rotate270FlipNone;
                        break;
                    case LabelOrientation.Landscape180:
                        paperWidth = labelWidthMm;
                        paperHeight = labelHeightMm;
                        rotation = RotateFlipType.Rotate180FlipNone;
                        break;
                    case LabelOrientation.Portrait180:
                        paperWidth = labelHeightMm;
                        paperHeight = labelWidthMm;
                        rotation = RotateFlipType.Rotate90FlipNone;
                        break;
                    default:
                        paperWidth = labelWidthMm;
                        paperHeight = labelHeightMm;
                        rotation = RotateFlipType.RotateNoneFlipNone;
                        break;
                }

                Log($"📐 Размеры бумаги: {paperWidth}x{paperHeight} мм");
                Log($"🔄 Поворот изображения: {rotation}");
                
                SetLabelPaperSize(printDocument, paperWidth, paperHeight);
                // Zero margins make MarginBounds cover the whole page, so each image is drawn edge
                // to edge from the page corner plus the offset.
                printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                int printerDpi = GetPrinterDpi(printDocument);
                Log($"⚙ НАСТРОЙКИ ПРИНТЕРА:");
                Log($"   DPI: {printerDpi}");
                Log($"   Landscape: False (всегда)");
                Log($"   PaperSize: {printDocument.DefaultPageSettings.PaperSize?.PaperName}");
                Log($"   PaperSize (raw): {printDocument.DefaultPageSettings.PaperSize?.Width}x{printDocument.DefaultPageSettings.PaperSize?.Height} сотых дюйма");

                // The PrintPage lambda captures both locals. The index says which page to draw
                // next, and the flag carries a rendering failure out to the return value.
                int currentPageIndex = 0;
                bool pageFailed = false;

                // Print raises this handler while HasMorePages is true. Example with three pages:
                // the calls draw indexes 0, 1 and 2; after the third, ++ makes the index 3, which
                // is not below 3, so printing ends.
                printDocument.PrintPage += (sender, e) =>
                {
                    try
                    {
                        if (currentPageIndex >= pages.Count) 
                        { 
                            e.HasMorePages = false; 
                            return; 
                        }
                        
                        var page = pages[currentPageIndex];
                        
                        Log($"\n📄 СТРАНИЦА {currentPageIndex + 1}:");
                        Log($"   PageBounds: {e.PageBounds.Width}x{e.PageBounds.Height} px");
                        Log($"   MarginBounds: {e.MarginBounds.Width}x{e.MarginBounds.Height} px");

                        // Декодируем изображение
                        byte[] imageBytes = Convert.FromBase64String(page.Data);
                        using (MemoryStream ms = new MemoryStream(imageBytes))
                        using (Image originalImage = Image.FromStream(ms))
                        {
                            Log($"   Исходное изображение: {originalImage.Width}x{originalImage.Height} px");

                            // Применяем поворот
                            using Image rotatedImage = new Bitmap(originalImage.Width, originalImage.Height);
                            // Drawing into a new bitmap of the same size gives a copy for
                            // RotateFlip to change. For 90° and 270° turns, RotateFlip also swaps
                            // the bitmap's width and height.
                            using (Graphics g = Graphics.FromImage(rotatedImage))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                                g.DrawImage(originalImage, 0, 0, originalImage.Width, originalImage.Height);
                            }
                            rotatedImage.RotateFlip(rotation);

                            // Используем MarginBounds
                            float drawWidth = e.MarginBounds.Width;
                            float drawHeight = e.MarginBounds.Height;
                            
                            // Применяем смещение в сотых долях дюйма, как у MarginBounds
                            float offsetXPx = (float)(labelOffsetXMm / 25.4 * 100);
                            float offsetYPx = (float)(labelOffsetYMm / 25.4 * 100);
                            
                            // The image is stretched to the full MarginBounds size whatever its
                            // own aspect ratio. The offset moves it without shrinking it, so a
                            // positive offset shifts part of it beyond the page. Example: 2 mm
                            // adds about 7.87 hundredths of an inch.
                            float drawX = e.MarginBounds.Left + offsetXPx;
                            float drawY = e.MarginBounds.Top + offsetYPx;

                            Log($"   Поворот: {rotation}");
                            Log($"   Размер рисования: {drawWidth:F0}x{drawHeight:F0} px");
                            Log($"   Позиция: ({drawX:F0}, {drawY:F0}), смещение: ({offsetXPx:F0}, {offsetYPx:F0}) px");

                            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            e.Graphics.DrawImage(rotatedImage, drawX, drawY, drawWidth, drawHeight);

                            Log($"   ✓ Страница напечатана");
                        }

                        e.HasMorePages = ++currentPageIndex < pages.Count;
                    }
                    catch (Exception ex)
                    {
                        Log($"❌ Ошибка рендеринга: {ex.Message}\n{ex.StackTrace}");
                        // Print still returns normally after this, so the method logs completion
                        // and then returns false.
                        pageFailed = true;
                        e.HasMorePages = false;
                    }
                };

                printDocument.Print();
                Log("\n========================================");
                Log("✅ ПЕЧАТЬ ЗАВЕРШЕНА");
                Log("========================================");
                return !pageFailed;
            }
            catch (Exception ex)
            {
                // Errors from setup or from Print itself end up here and give false.
                Log($"❌ Критическая ошибка: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        private bool IsPrinterAvailable(string printerName)
        {
            foreach (string installedPrinter in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(installedPrinter, printerName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
