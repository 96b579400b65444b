/*
 * What the tests share: the device stand-ins (stubs/dispositivos), the collector published as a
 * user publishes it, and the DRADAZO API stand-in on 127.0.0.1:8000 with its own dados.json.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Dradazo.ColetorRede.Tests;

[CollectionDefinition("Rede")]
public sealed class Rede : ICollectionFixture<Ambiente>
{
}

public sealed class Ambiente : IAsyncLifetime
{
    public const string Token = "tok-hospital-modelo-7f3a";

    public static readonly string Raiz = EncontrarRaiz(AppContext.BaseDirectory);

    private readonly string _pasta = Directory.CreateTempSubdirectory("dradazo-testes-").FullName;

    /// <summary>The published collector's folder.</summary>
    public string Coletor => Path.Combine(_pasta, "coletor");

    public Processo Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Executar("bash", Path.Combine(Raiz, "stubs/dispositivos/dispositivos.sh"), "start");
        await Executar("dotnet", "publish", Path.Combine(Raiz, "src/Dradazo.ColetorRede.csproj"), "-c", "Release", "-o", Coletor);
        await Executar("dotnet", "publish", Path.Combine(Raiz, "stubs/Dradazo.Api/Dradazo.Api.csproj"), "-c", "Release", "-o", Path.Combine(_pasta, "api"));
        Api = await IniciarApiAsync(8000, dados => { });
    }

    /// <summary>Starts the API stand-in on the port, with the stand-in's data changed by <paramref name="mudar"/>.</summary>
    public async Task<Processo> IniciarApiAsync(int porta, Action<JsonObject> mudar)
    {
        var dados = JsonNode.Parse(File.ReadAllText(Path.Combine(_pasta, "api", "dados.json")))!.AsObject();
        mudar(dados);
        var arquivo = Path.Combine(_pasta, $"dados-{porta}.json");
        File.WriteAllText(arquivo, dados.ToJsonString());
        var api = new Processo("dotnet", null, null, Path.Combine(_pasta, "api", "Dradazo.Api.dll"),
            "--urls", $"http://127.0.0.1:{porta}", "--dados", arquivo);
        Assert.True(await api.EsperarAsync(l => l.Contains("pronto"), 60), api.Texto);
        return api;
    }

    /// <summary>Starts the published collector plainly from its own folder, with the API's URL and the token in its environment.</summary>
    public Processo IniciarColetor(string url)
        => new(Path.Combine(Coletor, "Dradazo.ColetorRede"), Coletor,
            new Dictionary<string, string> { ["Dradazo__ApiUrl"] = url, ["Dradazo__ColetorToken"] = Token });

    /// <summary>
    /// One run of the service against the stand-in on 8000, until its first full scan is uploaded:
    /// the queued commands are handed out only once, so the tests share it.
    /// </summary>
    public Task<(IReadOnlyList<string> Api, IReadOnlyList<string> Coletor)> CicloAsync() => _ciclo ??= RodarCicloAsync();

    private async Task<(IReadOnlyList<string> Api, IReadOnlyList<string> Coletor)> RodarCicloAsync()
    {
        using var coletor = IniciarColetor("http://127.0.0.1:8000");
        Assert.True(await coletor.EsperarAsync(l => l.Contains("Enviados"), 300), coletor.Texto);
        return (Api.Linhas, coletor.Linhas);
    }

    private Task<(IReadOnlyList<string> Api, IReadOnlyList<string> Coletor)>? _ciclo;

    /// <summary>Copies the published collector to a folder of its own, so its appsettings.json can change.</summary>
    public string CopiarColetor()
    {
        var destino = Directory.CreateDirectory(Path.Combine(_pasta, Path.GetRandomFileName())).FullName;
        foreach (var arquivo in Directory.GetFiles(Coletor))
            File.Copy(arquivo, Path.Combine(destino, Path.GetFileName(arquivo)));
        return destino;
    }

    public async Task DisposeAsync()
    {
        Api?.Dispose();
        await Executar("bash", Path.Combine(Raiz, "stubs/dispositivos/dispositivos.sh"), "stop");
        Directory.Delete(_pasta, recursive: true);
    }

    private static async Task Executar(string programa, params string[] argumentos)
    {
        using var processo = new Processo(programa, null, null, argumentos);
        Assert.True(await processo.TerminarAsync(600) == 0, processo.Texto);
    }

    private static string EncontrarRaiz(string pasta)
        => Directory.Exists(Path.Combine(pasta, "stubs", "dispositivos")) ? pasta : EncontrarRaiz(Path.GetDirectoryName(pasta.TrimEnd('/'))!);
}

/// <summary>A child process whose output lines, stdout and stderr together, are kept as they come.</summary>
public sealed class Processo : IDisposable
{
    private readonly Process _processo;
    private readonly List<string> _linhas = [];

    public Processo(string programa, string? pasta, IDictionary<string, string>? ambiente, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo(programa, argumentos)
        {
            WorkingDirectory = pasta ?? "",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (chave, valor) in ambiente ?? new Dictionary<string, string>())
            inicio.Environment[chave] = valor;
        _processo = new Process { StartInfo = inicio };
        _processo.OutputDataReceived += (_, e) => Guardar(e.Data);
        _processo.ErrorDataReceived += (_, e) => Guardar(e.Data);
        _processo.Start();
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
    }

    public IReadOnlyList<string> Linhas
    {
        get { lock (_linhas) return [.. _linhas]; }
    }

    public string Texto => string.Join('\n', Linhas);

    public void Escrever(string texto)
    {
        _processo.StandardInput.Write(texto);
        _processo.StandardInput.Close();
    }

    /// <summary>Waits until a line satisfies the condition; false when the time runs out first.</summary>
    public async Task<bool> EsperarAsync(Func<string, bool> condicao, int segundos)
    {
        var limite = DateTime.UtcNow.AddSeconds(segundos);
        while (DateTime.UtcNow < limite)
        {
            if (Linhas.Any(condicao))
                return true;
            await Task.Delay(200);
        }
        return false;
    }

    public async Task<int> TerminarAsync(int segundos)
    {
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(segundos));
        await _processo.WaitForExitAsync(prazo.Token);
        return _processo.ExitCode;
    }

    public void Dispose()
    {
        if (!_processo.HasExited)
            _processo.Kill(entireProcessTree: true);
        _processo.Dispose();
    }

    private void Guardar(string? linha)
    {
        if (linha is null)
            return;
        lock (_linhas)
            _linhas.Add(linha);
    }
}
