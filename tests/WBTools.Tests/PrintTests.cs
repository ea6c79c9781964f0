/*
 * Calls the print controller and service directly, without the web host, and covers only failure
 * paths. Each test checks the boolean or status result and the log lines written through the
 * service's log callback.
 */
using AllaVio;
using AllaVio.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Xunit;

namespace WBTools.Tests
{
    public class PrintTests
    {
        // PNG 1x1
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        [Fact]
        public async Task PostedPages_ArePrintedWithWindowSettings_AndFailOnMissingPrinter()
        {
            var log = new List<string>();
            var settings = new AppSettings
            {
                SelectedPrinterName = "Нет такого принтера",
                LabelWidthMm = 58,
                LabelHeightMm = 40,
                LabelOrientationString = "Portrait180",
                LabelOffsetXMm = 3,
                LabelOffsetYMm = -2
            };
            // Так же, как WebApiHost: один PrintService с настройками окна и журналом
            var controller = new PrintController(new PrintService(settings, log.Add));
            var request = new PrintController.PngPrintRequest
            {
                Filename = "label",
                Pages = { new PrintController.PngPageData { Data = Png }, new PrintController.PngPageData { Data = Png } }
            };

            var result = await controller.PrintPng(request);

            Assert.Equal(500, Assert.IsAssignableFrom<IStatusCodeActionResult>(result).StatusCode);
            // The first log line echoes every window setting, which shows the service reads them
            // from the AppSettings it was given. The orientation appears as its string name.
            Assert.Equal("Попытка печати на принтер: 'Нет такого принтера', размер: 58x40 мм, ориентация: Portrait180, смещение: X=3, Y=-2 мм", log[0]);
            // Only the prefix of the last line is checked, so any error text after it passes.
            Assert.StartsWith("Ошибка", log[^1]);
        }

        [Fact]
        public async Task PrintService_RefusesNoPagesAndNoPrinter()
        {
            var log = new List<string>();
            var service = new PrintService(new AppSettings(), log.Add);

            // The default settings also lack a printer, yet the empty-data error is logged last,
            // so the empty-list check comes first.
            Assert.False(await service.PrintPngAsync(new List<PrintController.PngPageData>(), "label"));
            Assert.Equal("Ошибка: Получены пустые данные PNG.", log[^1]);

            // One valid page gets past the empty check, leaving the unset printer as the reason
            // for failure.
            Assert.False(await service.PrintPngAsync(new List<PrintController.PngPageData> { new PrintController.PngPageData { Data = Png } }, "label"));
            Assert.Equal("Ошибка: Принтер не выбран в настройках.", log[^1]);
        }
    }
}
