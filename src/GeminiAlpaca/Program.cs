using ASCOM.Alpaca;
using Blazored.Toast;
using DalroTix;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;

namespace GeminiAlpaca
{
    /// <summary>
    /// Serves the connection page and the Alpaca API for focuser 0 and rotator 0 of hub 0.
    /// </summary>
    public class Program
    {
        /// <summary>The log the drivers write to.</summary>
        public static ILogger Logger { get; private set; } = NullLogger.Instance;

        public static void Main(string[] args)
        {
            CreateApp(args).Run();
        }

        public static WebApplication CreateApp(string[] args)
        {
            // Named after this assembly, so its static assets are found whichever process hosts it.
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });
            // Serves the framework script and the packages' stylesheets from the build output too.
            builder.WebHost.UseStaticWebAssets();
            builder.Services.AddRazorComponents().AddInteractiveServerComponents();
            builder.Services.AddBlazoredToast();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();

            WebApplication app = builder.Build();
            Logger = app.Logger;
            // The address the hub announce query goes to: the limited broadcast address unless set.
            MicrochipUdpDiscovery.Address = IPAddress.Parse(app.Configuration["DiscoveryAddress"] ?? IPAddress.Broadcast.ToString());
            DeviceManager.LoadFocuser(0, new ASCOM.DalroTix.Focuser());
            DeviceManager.LoadRotator(0, new ASCOM.DalroTix.Rotator());

            app.UseSwagger();
            app.UseSwaggerUI();
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.MapAlpacaDevices();
            app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
            return app;
        }
    }
}
