/*
 * Wraps every call the collector makes to the central API over one HttpClient, which the
 * constructor sets up with a base address, a JSON Accept header and a bearer token; each heartbeat
 * takes the token from the settings again. EstadoAsync
 * reads ranges, communities, targets and scan settings in one GET and fills in defaults, while
 * FaixasAsync and ComandosAsync are thinner reads. Heartbeats, finished commands and discovered
 * devices go out as JSON POSTs, and GarantirOkAsync turns their failures into exceptions that
 * carry the status and body text. Failed GETs throw from GetFromJsonAsync itself, without the body
 * text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dradazo.ColetorRede;

/// <summary>
/// Cliente HTTP do coletor para a API do DRADAZO.
/// </summary>
public sealed class ColetorApiClient
{
    /// <summary>
    /// Lets response properties bind whatever their casing, wherever no JsonPropertyName fixes the
    /// name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public ColetorApiClient(HttpClient http, IConfiguration config)
    {
        _http = http;
        _config = config;
        // The base always ends in exactly one slash, so the relative paths below are appended to
        // it rather than replacing its last segment.
        _http.BaseAddress = EnderecoBase(config["Dradazo:ApiUrl"]);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", config["Dradazo:ColetorToken"]);
    }

    /// <summary>
    /// Marca o coletor como vivo com um POST vazio.
    /// </summary>
    public async Task HeartbeatAsync(CancellationToken ct)
    {
        // The worker reads the token again every cycle, and this first call of the cycle sends the
        // same one, so a token written by --config while the service runs is used from then on.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _config["Dradazo:ColetorToken"]);
        HttpResponseMessage resposta = await _http.PostAsJsonAsync(
            "api/coletor/heartbeat",
            new { },
            ct);
        await GarantirOkAsync(resposta, ct);
    }

    /// <summary>
    /// As faixas que o coletor deve varrer, a lista de comunidades SNMP, a allowlist de alvos e a
    /// configuração de varredura. As comunidades vêm de <c>snmp.communities</c> e, se essa lista
    /// estiver vazia, de <c>snmp.community</c>.
    /// </summary>
    public async Task<(List<FaixaDto> Faixas, List<string> Comunidades, List<string> Alvos, ConfigColetor Config)> EstadoAsync(CancellationToken ct)
    {
        // A JSON null body gives a null response, and every value below then falls back to an
        // empty list or the default config.
        var resposta = await _http.GetFromJsonAsync<FaixasResposta>("api/coletor/faixas", Json, ct);
        var faixas = resposta?.Faixas ?? new List<FaixaDto>();

        // Blank entries are dropped, and duplicates are removed with exact, case-sensitive
        // comparison in first-seen order.
        var comunidades = resposta?.Snmp?.Communities?
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList()
                ?? new List<string>();

        if (comunidades.Count == 0)
        {
            // Servidor anterior ao inventário multi-comunidade: cai na chave única.
            if (!string.IsNullOrWhiteSpace(resposta?.Snmp?.Community))
                comunidades.Add(resposta.Snmp.Community);
        }

        ConfigColetor config = resposta?.Config ?? new ConfigColetor(30, true, true, 30);
        // An interval or concurrency below 1, including 0, is replaced by 30 through a record
        // copy. All other config fields are kept as received.
        if (config.IntervaloMinutos < 1)
            config = config with { IntervaloMinutos = 30 };
        if (config.LeiturasSimultaneas < 1)
            config = config with { LeiturasSimultaneas = 30 };

        return (faixas, comunidades, resposta?.Alvos ?? new List<string>(), config);
    }

    /// <summary>
    /// As faixas que o coletor deve varrer e a lista de comunidades SNMP.
    /// </summary>
    public async Task<(List<FaixaDto> Faixas, List<string> Comunidades)> FaixasAsync(CancellationToken ct)
    {
        // Makes the same single GET as EstadoAsync and drops the targets and the config.
        var estado = await EstadoAsync(ct);
        return (estado.Faixas, estado.Comunidades);
    }

    /// <summary>
    /// Serviços pendentes para esta unidade.
    /// </summary>
    public async Task<List<ComandoDto>> ComandosAsync(CancellationToken ct)
    {
        var resposta = await _http.GetFromJsonAsync<ComandosResposta>(
            "api/coletor/comandos",
            Json,
            ct);

        // A null body gives an empty list, so callers can iterate without checking.
        return resposta?.Comandos ?? new List<ComandoDto>();
    }

    /// <summary>
    /// Encerra o comando entregue ao coletor, informando o que foi efetivamente verificado.
    /// </summary>
    public async Task ConcluirComandoAsync(
        int id,
        string status,
        int encontrados,
        string? mensagem,
        CancellationToken ct)
    {
        // The command id goes into the path, and status, count and message are sent as lowercase
        // JSON fields.
        HttpResponseMessage resposta = await _http.PostAsJsonAsync(
            $"api/coletor/comandos/{id}",
            new { status, encontrados, mensagem },
            ct);

        await GarantirOkAsync(resposta, ct);
    }

    /// <summary>Entrega os dispositivos descobertos ao DRADAZO.</summary>
    public async Task EnviarAsync(IReadOnlyCollection<DispositivoDescoberto> itens, CancellationToken ct)
    {
        // An empty batch sends no request at all.
        if (itens.Count == 0)
            return;

        // Fields are renamed to snake_case keys, and the projection is enumerated only during
        // serialization.
        var conteudo = new
        {
            itens = itens.Select(i => new
            {
                faixa_id = i.FaixaId,
                ip = i.Ip,
                tipo_detectado = i.TipoDetectado,
                sys_name = i.SysName,
                sys_object_id = i.SysObjectId,
                paginas = i.Paginas,
                toner_percent = i.TonerPercent,
                mac = i.Mac,
                fabricante = i.Fabricante,
                modelo = i.Modelo,
                serial = i.Serial,
                payload = i.Payload,
            }),
        };

        HttpResponseMessage resposta = await _http.PostAsJsonAsync(
            "api/coletor/descobertas",
            conteudo,
            ct);

        await GarantirOkAsync(resposta, ct);
    }

    private readonly HttpClient _http;
    private readonly IConfiguration _config;

    /// <summary>
    /// Resolve a base da API a partir do endereço do servidor, garantindo uma única barra final.
    /// Sem endereço configurado, usa <c>http://127.0.0.1:8000</c>.
    /// </summary>
    internal static Uri EnderecoBase(string? apiUrl)
    {
        string informado = string.IsNullOrWhiteSpace(apiUrl) ? "http://127.0.0.1:8000" : apiUrl.Trim();
        return new Uri(informado.TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Falha nos erros 4xx/5xx com uma mensagem que traz o código, o destino e o início do corpo
    /// da resposta.
    /// </summary>
    private static async Task GarantirOkAsync(HttpResponseMessage resposta, CancellationToken ct)
    {
        if (resposta.IsSuccessStatusCode)
            return;

        string destino = resposta.RequestMessage?.RequestUri?.ToString() ?? "(sem url)";
        string corpo = await resposta.Content.ReadAsStringAsync(ct);
        // Only the first 180 characters of the body are kept, and Trim removes the trailing space
        // when the body is empty.
        if (corpo.Length > 180)
            corpo = corpo[..180];

        throw new HttpRequestException(
            $"O DRADAZO respondeu {(int)resposta.StatusCode} ({resposta.ReasonPhrase}) em {destino}. {corpo}".Trim());
    }

    /// <summary>
    /// The server may leave out any of these properties, so EstadoAsync reads each one with
    /// null-conditional access.
    /// </summary>
    private sealed record FaixasResposta(
        [property: JsonPropertyName("faixas")] List<FaixaDto> Faixas,
        [property: JsonPropertyName("alvos")] List<string>? Alvos,
        [property: JsonPropertyName("snmp")] SnmpDto Snmp,
        [property: JsonPropertyName("config")] ConfigColetor Config);

    private sealed record ComandosResposta(
        [property: JsonPropertyName("comandos")] List<ComandoDto> Comandos);

    private sealed record SnmpDto(
        [property: JsonPropertyName("versao")] string Versao,
        [property: JsonPropertyName("community")] string Community,
        [property: JsonPropertyName("communities")] List<string>? Communities);
}
