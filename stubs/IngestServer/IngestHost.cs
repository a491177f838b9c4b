// Stand-in for the DalneRen backend session API and upload storage: starts and stops the Kestrel host.
// Tests call IngestHost.StartAsync(settings) (a free port on 127.0.0.1); Program.Main binds the --urls value.

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace IngestServer;

public sealed class IngestHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private IngestHost(WebApplication app, string baseUrl, IngestState state)
    {
        _app = app;
        BaseUrl = baseUrl;
        State = state;
    }

    // Base address without a trailing slash, e.g. "http://127.0.0.1:43123".
    public string BaseUrl { get; }
    public IngestState State { get; }

    public static Task<IngestHost> StartAsync(IngestSettings settings)
    {
        return StartAsync(settings, "http://127.0.0.1:0");
    }

    // url: one address; port 0 picks a free port.
    public static async Task<IngestHost> StartAsync(IngestSettings settings, string url)
    {
        WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseKestrelCore();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            options.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
        });
        builder.Logging.AddSimpleConsole(options => options.SingleLine = true);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        WebApplication app = builder.Build();
        app.Urls.Add(url);
        var state = new IngestState(settings);
        var api = new IngestApi(state, settings);
        app.Run(context => api.HandleAsync(context));
        await app.StartAsync();

        ICollection<string> addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
        string baseUrl = addresses.First().TrimEnd('/');
        var host = new IngestHost(app, baseUrl, state);
        state.Write($"listening url={string.Join(";", addresses)} storage={settings.ResolveStorageFolder()} " +
            $"sessionLifetimeSeconds={settings.SessionLifetimeSeconds} uploadTokenLifetimeSeconds={settings.UploadTokenLifetimeSeconds}");
        return host;
    }

    public async Task StopAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        State.Write("stopped");
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(StopAsync());
    }

    // Completes when the process is asked to stop (Ctrl+C / SIGTERM) or StopAsync has run.
    internal Task WaitForShutdownAsync()
    {
        return _app.WaitForShutdownAsync();
    }
}
