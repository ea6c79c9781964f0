/*
 * Runs an ASP.NET Core web application inside the desktop process so that posted PNG pages reach
 * the print controller. StartAsync must run before StopAsync or Dispose have any effect. Until
 * then _app is null and both do nothing. Log text from the host and from the print service goes
 * out through the LogMessage event.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace AllaVio
{
    // Локальный Web API (Kestrel), принимающий PNG для печати
    public class WebApiHost : IDisposable
    {
        private readonly string _url;
        private readonly AppSettings _appSettings;
        private WebApplication? _app;

        public event EventHandler<string>? LogMessage;

        public WebApiHost(string url, AppSettings appSettings)
        {
            _url = url;
            _appSettings = appSettings;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var builder = WebApplication.CreateBuilder();
            // Один PrintService на всё время работы, с теми же настройками, что и у окна
            builder.Services.AddSingleton(new PrintService(_appSettings, message => LogMessage?.Invoke(this, message)));
            builder.Services.AddControllers();

            _app = builder.Build();
            _app.Urls.Add(_url);
            _app.MapControllers();
            await _app.StartAsync(cancellationToken);
            LogMessage?.Invoke(this, $"Web API слушает {_url}");
        }

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            return _app?.StopAsync(cancellationToken) ?? Task.CompletedTask;
        }

        public void Dispose()
        {
            ((IDisposable?)_app)?.Dispose();
        }
    }
}
