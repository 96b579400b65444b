/*
 * Runs the collector loop as a hosted service, one cycle about every 20 seconds. Each cycle checks
 * that a token is configured, sends a heartbeat, fetches ranges, target lists and operating
 * settings, and stops there if monitoring is off. It then runs every queued command, uploading
 * each result and reporting it done or failed. A full scan of ranges plus fixed-IP targets runs
 * only when its due time has passed, and that time moves forward only after a successful upload.
 */
namespace Dradazo.ColetorRede;

using System.Text.Json;

/// <summary>
/// Fluxo normal do coletor de rede.
/// DRADAZO entrega faixas, alvos e comandos; o coletor varre e devolve o achado.
/// </summary>
public sealed class ColetorWorker : BackgroundService
{
    private readonly ILogger<ColetorWorker> _logger;
    private readonly ColetorApiClient _api;
    private readonly DescobridorRede _descobridor;
    private readonly IConfiguration _config;

    public ColetorWorker(ILogger<ColetorWorker> logger, ColetorApiClient api,
                         DescobridorRede descobridor, IConfiguration config)
    {
        _logger = logger;
        _api = api;
        _descobridor = descobridor;
        _config = config;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Starting at the current time makes the first cycle run a full scan.
        var proximaCompleta = DateTime.UtcNow; // primeira varredura imediata
        // Local fallback interval: at least 1 minute, or 15 when missing or non-numeric.
        var fallbackMinutos = int.TryParse(_config["Dradazo:IntervaloMinutos"], out var m) ? Math.Max(1, m) : 15;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The token is read again every cycle, so writing it in the settings later is
                // picked up without restarting; until then the loop retries every 30 seconds.
                if (string.IsNullOrWhiteSpace(_config["Dradazo:ColetorToken"]))
                {
                    _logger.LogWarning("Token da empresa não configurado. Rode Dradazo.ColetorRede.exe --config e cole o token do Hospital (Go-live). Sem isso os registros não são enviados.");
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                    continue;
                }

                // The heartbeat goes out each cycle even when monitoring is disabled.
                await _api.HeartbeatAsync(stoppingToken);

                var (faixas, comunidades, alvos, cfg) = await _api.EstadoAsync(stoppingToken);

                // A positive server interval wins, else the local one; e.g. server 0 and local 10
                // gives 10 minutes.
                var intervalo = TimeSpan.FromMinutes(Math.Max(1, cfg.IntervaloMinutos > 0 ? cfg.IntervaloMinutos : fallbackMinutos));

                // Monitoramento é o interruptor geral do coletor.
                if (!cfg.MonitoramentoAtivo)
                {
                    _logger.LogInformation("Monitoramento desabilitado no painel. Aguardando.");
                    await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
                    // continue skips the delay at the end of the loop, so a disabled collector
                    // polls every 20 seconds.
                    continue;
                }

                // Commands run every cycle, independent of the full-scan schedule, using the state
                // fetched in this cycle.
                var comandos = await _api.ComandosAsync(stoppingToken);
                foreach (var comando in comandos)
                {
                    await ExecutarComandoAsync(comando, (faixas, comunidades, alvos, cfg), stoppingToken);
                }

                if (DateTime.UtcNow >= proximaCompleta)
                {
                    _logger.LogInformation("Varredura de {Count} faixa(s) e {Alvos} alvo(s).", faixas.Count, alvos.Count);

                    var achados = await _descobridor.VarrerAsync(
                        faixas, comunidades, stoppingToken,
                        incluirIcmp: cfg.IcmpAtivo,
                        leiturasSimultaneas: cfg.LeiturasSimultaneas);

                    // Alvos com IP certo: só atualiza o equipamento, não cria registro órfão.
                    if (alvos.Count > 0)
                    {
                        var porIp = await _descobridor.VarrerIpsAsync(
                            alvos, comunidades, stoppingToken,
                            incluirIcmp: cfg.IcmpAtivo,
                            leiturasSimultaneas: cfg.LeiturasSimultaneas);

                        // Range results come first in the concatenation, so when both scans report
                        // the same IP the range result is kept.
                        achados = achados
                            .Concat(porIp)
                            .GroupBy(d => d.Ip)
                            .Select(g => g.First())
                            .ToList();
                    }

                    // Envia todo ciclo.
                    await _api.EnviarAsync(achados, stoppingToken);
                    _logger.LogInformation("Enviados {Count} dispositivo(s) ao DRADAZO.", achados.Count);

                    // The next due time counts from the end of the upload; an exception before
                    // this leaves it unchanged and the scan is retried next cycle.
                    proximaCompleta = DateTime.UtcNow + intervalo;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation during a call, is logged and the loop goes
                // on; the delay below then throws on stop and ends the service.
                _logger.LogWarning(ex, "Falha no ciclo do coletor de rede.");
            }

            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        }
    }

    /// <summary>
    /// Runs one queued command against the current cycle's state, uploads what it found and reports
    /// "concluido" with the count, or "falhou" with the error message.
    /// </summary>
    private async Task ExecutarComandoAsync(ComandoDto comando,
        (List<FaixaDto> Faixas, List<string> Comunidades, List<string> Alvos, ConfigColetor Config) estado,
        CancellationToken ct)
    {
        _logger.LogInformation("Executando comando {Id} tipo={Tipo}.", comando.Id, comando.Tipo);

        try
        {
            // Only "busca_rapida" sets a 280 ms response buffer; other types pass null.
            int? bufferMs = comando.Tipo == "busca_rapida" ? 280 : null;
            var ips = IpsDoPayload(comando.Payload);

            // "consultar_ip" scans only the payload addresses, even when there are none;
            // "atualizar_contadores" falls back to the state's targets when the payload has
            // none; any other type, "busca_rapida" included, scans all ranges.
            List<DispositivoDescoberto> achados = comando.Tipo switch
            {
                "consultar_ip" => await _descobridor.VarrerIpsAsync(
                    ips, estado.Comunidades, ct,
                    incluirIcmp: estado.Config.IcmpAtivo,
                    leiturasSimultaneas: estado.Config.LeiturasSimultaneas,
                    bufferRespostaMs: bufferMs),
                // Alvo individual: lê contadores desse IP mesmo que não seja impressora conhecida.
                "atualizar_contadores" => await _descobridor.VarrerIpsAsync(
                    ips.Count > 0 ? ips : estado.Alvos, estado.Comunidades, ct,
                    incluirIcmp: estado.Config.IcmpAtivo,
                    leiturasSimultaneas: estado.Config.LeiturasSimultaneas,
                    bufferRespostaMs: bufferMs),
                _ => await _descobridor.VarrerAsync(
                    estado.Faixas, estado.Comunidades, ct,
                    incluirIcmp: estado.Config.IcmpAtivo,
                    leiturasSimultaneas: estado.Config.LeiturasSimultaneas,
                    bufferRespostaMs: bufferMs)
            };

            await _api.EnviarAsync(achados, ct);
            // "concluido" is reported only after the upload succeeds; an upload error turns the
            // command into "falhou" with count 0.
            await _api.ConcluirComandoAsync(comando.Id, "concluido", achados.Count,
                $"Encontrados {achados.Count} dispositivo(s).", ct);
            _logger.LogInformation("Comando {Id} concluído com {Count} dispositivo(s).", comando.Id, achados.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha no comando {Id}.", comando.Id);

            try
            {
                // A failure to report is swallowed so the remaining commands of the cycle still
                // run.
                await _api.ConcluirComandoAsync(comando.Id, "falhou", 0, ex.Message, ct);
            }
            catch
            {
                // não há o que fazer
            }
        }
    }

    private static List<string> IpsDoPayload(JsonElement payload)
    {
        var lista = new List<string>();

        // A missing or non-object payload yields an empty list.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return lista;
        }

        if (payload.TryGetProperty("ips", out var ips) && ips.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in ips.EnumerateArray())
            {
                // A non-string element makes GetString throw, which fails the whole command.
                var v = item.GetString();
                if (!string.IsNullOrWhiteSpace(v))
                {
                    lista.Add(v);
                }
            }
        }

        if (payload.TryGetProperty("hostnames", out var hostnames) && hostnames.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in hostnames.EnumerateArray())
            {
                var v = item.GetString();
                if (!string.IsNullOrWhiteSpace(v))
                {
                    lista.Add(v);
                }
            }
        }

        // Distinct compares ordinally, so "PRN1" and "prn1" are both kept.
        return lista.Distinct().ToList();
    }
}
