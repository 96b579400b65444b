/*
 * Activates the collector once from the console: it asks for the server URL and the company's
 * collector token, checks the token with the server, and only then rewrites appsettings.json. The
 * current file is read first so the interval, SNMP community and timeout already there survive
 * into the new file. ValidarAsync does the network check and ExtrairMensagem turns a refusal body
 * into readable text. ExecutarAsync returns a process exit code: 0 when activated, 1 when the
 * token is missing or any step fails.
 */
namespace Dradazo.ColetorRede;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

/// <summary>
/// Ativação interativa do coletor — executada uma única vez no servidor da TI.
///
/// Fluxo:
///   1. a TI cola a URL do DRADAZO + o TOKEN DO COLETOR da empresa (não é a
///      chave do agente dos PCs);
///   2. valida chamando POST /api/coletor/ativar com esse token;
///   3. grava appsettings.json com a URL, o token e os parâmetros atuais.
///
/// Nada disso toca a impressora nem grava nela.
/// </summary>
internal static class ColetorSetup
{
    internal static async Task<int> ExecutarAsync()
    {
        var caminho = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Ler never throws, so a missing or broken file still yields usable defaults to offer and
        // to carry over.
        var atual = Ler(caminho);

        Console.WriteLine("DRADAZO Coletor de Rede — ativar a empresa");
        Console.WriteLine("Este programa vai em UM servidor da TI. Nada é instalado na impressora.");
        Console.WriteLine("Cole o TOKEN DO COLETOR da empresa (Go-live ou ficha da entidade).");
        Console.WriteLine("Não use a chave do agente (PCs). Sem o token certo os registros caem na empresa errada.");
        Console.WriteLine();

        Console.Write($"URL do DRADAZO [{atual.ApiUrl}]: ");
        var url = Console.ReadLine();
        // An empty answer, or null when input has ended, keeps the URL already configured.
        if (string.IsNullOrWhiteSpace(url))
        {
            url = atual.ApiUrl;
        }

        Console.Write("Token do coletor desta empresa: ");
        var token = (Console.ReadLine() ?? "").Trim();

        if (string.IsNullOrWhiteSpace(token))
        {
            Console.Error.WriteLine("Instalação recusada: o token da empresa é obrigatório.");
            return 1;
        }

        try
        {
            // Validation comes before Gravar, so a refused token or an unreachable server never
            // overwrites the existing settings.
            var empresaNome = await ValidarAsync(url, token, CancellationToken.None);

            Gravar(caminho, url.Trim().TrimEnd('/'), token,
                atual.Intervalo, atual.Community, atual.TimeoutMs);

            Console.WriteLine("Coletor ativado em: " + empresaNome);
            Console.WriteLine("Reinicie o serviço \"DRADAZO Coletor Rede\" se ele já estiver instalado.");
            return 0;
        }
        catch (Exception ex)
        {
            // Network errors, refusals and a missing company name all end here with only the
            // message shown, and the file stays untouched.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>Confere o token no DRADAZO.</summary>
    internal static async Task<string> ValidarAsync(string apiUrl, string token, CancellationToken ct)
    {
        // A new client with a 20-second timeout is created and disposed per call; only the bearer
        // token is checked, the body is an empty JSON object.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.BaseAddress = ColetorApiClient.EnderecoBase(apiUrl);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var resposta = await http.PostAsync(
            "api/coletor/ativar",
            new StringContent("{}", Encoding.UTF8, "application/json"),
            ct);

        var corpo = await resposta.Content.ReadAsStringAsync(ct);

        if (!resposta.IsSuccessStatusCode)
        {
            // Reason order: the server's "message" field, else up to 180 characters of the raw
            // body, else status and phrase such as "401 Unauthorized".
            var motivo = ExtrairMensagem(corpo)
                ?? $"{(int)resposta.StatusCode} {resposta.ReasonPhrase}";

            throw new InvalidOperationException("Token recusado pelo DRADAZO: " + motivo);
        }

        // An empty success body is parsed as {} so it fails with the clear company-name message
        // below; a non-JSON body throws and is caught by the caller.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(corpo) ? "{}" : corpo);
        var nome = doc.RootElement.TryGetProperty("empresa", out var empresa)
            ? empresa.GetString() : null;

        if (string.IsNullOrWhiteSpace(nome))
        {
            throw new InvalidOperationException("O DRADAZO não devolveu o nome da empresa. Confira a URL.");
        }

        return nome;
    }

    private static (string ApiUrl, int Intervalo, string Community, int TimeoutMs) Ler(string caminho)
    {
        var padrao = ("https://servidor.example/dradazo", 15, "public", 1500);

        if (!File.Exists(caminho))
        {
            return padrao;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(caminho));
            var root = doc.RootElement;
            // Settings are accepted either under a "Dradazo" section or at the JSON root.
            var sec = root.TryGetProperty("Dradazo", out var s) ? s : root;

            var url = sec.TryGetProperty("ApiUrl", out var u) ? u.GetString() : padrao.Item1;
            // Non-integer values fall back to defaults, then clamps apply: the interval is at
            // least 1 and the timeout at least 400, so TimeoutMs 100 becomes 400.
            var intervalo = sec.TryGetProperty("IntervaloMinutos", out var i) && i.TryGetInt32(out var iv) ? iv : 15;
            var community = sec.TryGetProperty("Community", out var c) ? c.GetString() : "public";
            var timeout = sec.TryGetProperty("TimeoutMs", out var t) && t.TryGetInt32(out var tv) ? tv : 1500;

            return (
                string.IsNullOrWhiteSpace(url) ? padrao.Item1 : url.TrimEnd('/'),
                Math.Max(1, intervalo),
                string.IsNullOrWhiteSpace(community) ? "public" : community,
                Math.Max(400, timeout));
        }
        catch
        {
            // Any parse failure discards the whole file and returns all defaults.
            return padrao;
        }
    }

    /// <summary>
    /// Rewrites the whole file from scratch: only these keys and a fixed Logging section remain,
    /// and any other key is dropped.
    /// </summary>
    private static void Gravar(string caminho, string apiUrl, string token,
                               int intervalo, string community, int timeout)
    {
        // Serializing the strings escapes quotes and backslashes, so a token containing " still
        // yields valid JSON.
        var tokenJson = JsonSerializer.Serialize(token);
        var urlJson = JsonSerializer.Serialize(apiUrl);
        var communityJson = JsonSerializer.Serialize(community);

        var conteudo = "{"
            + Environment.NewLine + "  \"Dradazo\": {"
            + Environment.NewLine + "    \"ApiUrl\": " + urlJson + ","
            + Environment.NewLine + "    \"ColetorToken\": " + tokenJson + ","
            + Environment.NewLine + $"    \"IntervaloMinutos\": {intervalo}," + Environment.NewLine
            + "    \"Community\": " + communityJson + ","
            + Environment.NewLine + $"    \"TimeoutMs\": {timeout}"
            + Environment.NewLine + "  }," + Environment.NewLine
            + "  \"Logging\": {" + Environment.NewLine
            + "    \"LogLevel\": {" + Environment.NewLine
            + "      \"Default\": \"Information\"," + Environment.NewLine
            + "      \"Microsoft.Hosting.Lifetime\": \"Information\"" + Environment.NewLine
            + "    }" + Environment.NewLine + "  }" + Environment.NewLine + "}" + Environment.NewLine;

        File.WriteAllText(caminho, conteudo);
    }

    private static string? ExtrairMensagem(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(corpo) ? "{}" : corpo);
            if (doc.RootElement.TryGetProperty("message", out var msg))
            {
                return msg.GetString();
            }
        }
        catch
        {
            // corpo só texto
        }

        // A non-JSON or message-less body is trimmed and cut to 180 characters; an empty body
        // yields null so the caller uses the status code.
        return string.IsNullOrWhiteSpace(corpo) ? null : corpo.Trim()[..Math.Min(180, corpo.Trim().Length)];
    }
}
