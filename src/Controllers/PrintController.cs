/*
 * Binds a JSON body of base64 PNG pages and an optional file name, hands both to the print service
 * and turns its boolean result into an HTTP status. The service comes from the container, so every
 * request shares one instance.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AllaVio.Controllers
{
    [ApiController]
    [Route("api/print")]
    public class PrintController : ControllerBase
    {
        private readonly PrintService _printService;

        public PrintController(PrintService printService)
        {
            _printService = printService;
        }

        // Одна страница: PNG в base64
        public class PngPageData
        {
            public string Data { get; set; } = string.Empty;
        }

        public class PngPrintRequest
        {
            public string? Filename { get; set; }
            public List<PngPageData> Pages { get; set; } = new List<PngPageData>();
        }

        // POST api/print/png
        [HttpPost("png")]
        public async Task<IActionResult> PrintPng([FromBody] PngPrintRequest request)
        {
            // A false result becomes a bare 500 with no message body.
            if (await _printService.PrintPngAsync(request.Pages, request.Filename!))
            {
                return Ok();
            }
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }
}
