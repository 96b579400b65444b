/*
 * Stand-in for the central DRADAZO API, which can't be had here: the six endpoints that the
 * collector calls (ColetorApiClient and ColetorSetup), answering from one company's data in a
 * JSON file (dados.json beside it, or the file given with --dados). Every call checks the bearer
 * token. A queued command is handed out until the collector reports it. Heartbeats, command
 * reports and uploaded devices are printed, one line each with the JSON received.
 * Start: dotnet run --project stubs/Dradazo.Api -- --urls http://127.0.0.1:8000 [--dados FILE]
 */
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();

var dados = JsonNode.Parse(File.ReadAllText(
    builder.Configuration["dados"] ?? Path.Combine(AppContext.BaseDirectory, "dados.json")))!.AsObject();
var pendentes = dados["comandos"]?.AsArray() ?? [];
var trava = new object();

void Imprimir(string linha)
{
    lock (trava)
        Console.WriteLine(linha);
}

var api = app.MapGroup("api/coletor").AddEndpointFilter(async (contexto, proximo) =>
    contexto.HttpContext.Request.Headers.Authorization.ToString() == $"Bearer {dados["token"]}"
        ? await proximo(contexto)
        : Results.Json(new { message = "Token do coletor inválido para esta empresa." }, statusCode: 401));

api.MapPost("ativar", () => Results.Json(new { empresa = (string?)dados["empresa"] }));

api.MapPost("heartbeat", (JsonElement corpo) =>
{
    Imprimir($"heartbeat {corpo.GetRawText()}");
    return Results.Ok();
});

api.MapGet("faixas", () => Results.Json(new
{
    faixas = dados["faixas"],
    alvos = dados["alvos"],
    snmp = dados["snmp"],
    config = dados["config"]
}));

api.MapGet("comandos", () =>
{
    lock (trava)
        return Results.Json(new { comandos = pendentes.DeepClone() });
});

api.MapPost("comandos/{id:int}", (int id, JsonElement corpo) =>
{
    lock (trava)
    {
        var comando = pendentes.FirstOrDefault(c => (int?)c?["id"] == id);
        if (comando is null)
            return Results.NotFound(new { message = $"Comando {id} não está pendente." });
        pendentes.Remove(comando);
        Imprimir($"comando {id} {comando["tipo"]} {corpo.GetRawText()}");
    }
    return Results.Ok();
});

api.MapPost("descobertas", (JsonElement corpo) =>
{
    foreach (var item in corpo.GetProperty("itens").EnumerateArray())
        Imprimir($"descoberta {item.GetRawText()}");
    return Results.Ok();
});

app.Lifetime.ApplicationStarted.Register(() => Imprimir($"DRADAZO (stand-in) pronto para {dados["empresa"]}"));
app.Run();
