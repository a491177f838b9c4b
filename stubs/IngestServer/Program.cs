// Stand-in for the DalneRen backend session API and upload storage: the command-line entry point.
// dotnet run --project stubs/IngestServer -- --urls http://127.0.0.1:5080 [--Ingest:SessionLifetimeSeconds=30 ...]

namespace IngestServer;

internal static class Program
{
    private const string DefaultUrls = "http://127.0.0.1:5080";

    public static async Task Main(string[] args)
    {
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddCommandLine(args)
            .Build();
        var settings = new IngestSettings();
        configuration.GetSection("Ingest").Bind(settings);
        string urls = configuration["urls"];

        await using IngestHost host = await IngestHost.StartAsync(settings, string.IsNullOrWhiteSpace(urls) ? DefaultUrls : urls);
        await host.WaitForShutdownAsync();
    }
}
