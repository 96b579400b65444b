/*
 * Runs an interactive setup when a config switch is passed; otherwise it starts the generic host
 * that runs the collector as a worker.
 */
using Dradazo.ColetorRede;

if (args.Any(a =>
    a.Equals("--config", StringComparison.OrdinalIgnoreCase)
    || a.Equals("config", StringComparison.OrdinalIgnoreCase)
    || a.Equals("/config", StringComparison.OrdinalIgnoreCase)))
{
    // Environment.Exit ends the process with the setup's exit code, so the host below is never
    // built in setup mode.
    Environment.Exit(await ColetorSetup.ExecutarAsync());
}

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

// Serviço registrado na mesma interface usada pelo Windows. Em console o host segue normal.
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "DRADAZO Coletor Rede";
});

// The typed client gets its HttpClient from the factory, and the discoverer is one shared
// instance.
builder.Services.AddHttpClient<ColetorApiClient>();
builder.Services.AddSingleton<DescobridorRede>();
builder.Services.AddHostedService<ColetorWorker>();

await builder.Build().RunAsync();
