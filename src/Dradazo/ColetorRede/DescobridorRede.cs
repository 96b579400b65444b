/*
 * Discovers devices on IPv4 targets by combining an ICMP ping, SNMP queries and a TCP connect test
 * on port 9100, and turns each device that answers into a DispositivoDescoberto. Address ranges or
 * host names become (range id, IP) targets, which are deduplicated and inspected in parallel. Each
 * inspection reads the SNMP system group first. Only when the device looks like a printer does it
 * go on to page counters, toner and status, through chains of fallbacks. The SNMP helpers swallow
 * errors and return null, so a failing source just moves the chain to the next one; the class
 * keeps no mutable state, so parallel inspections share nothing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Dradazo.ColetorRede;

public sealed class DescobridorRede
{
    /// <summary>
    /// Page-counter OIDs used by LerPaginas: sent all together in one GET under v2, then one at a
    /// time, with the largest plausible counter winning each time.
    /// </summary>
    private static readonly string[] OidsMarkerLife =
    [
        "1.3.6.1.2.1.43.10.2.1.4.1.1",
        "1.3.6.1.2.1.43.10.2.1.4.1.2",
        "1.3.6.1.2.1.43.10.2.1.4.2.1",
        "1.3.6.1.2.1.43.10.2.1.4.1.3",
        "1.3.6.1.2.1.43.10.2.1.4.3.1",
        "1.3.6.1.2.1.43.10.2.1.4.1.1.0"
    ];
    /// <summary>
    /// Supplies the Dradazo:Community and Dradazo:TimeoutMs fallbacks read in VarrerAlvosAsync.
    /// </summary>
    private readonly IConfiguration config;
    private readonly ILogger<DescobridorRede> log;

    public DescobridorRede(IConfiguration config, ILogger<DescobridorRede> logger)
    {
        this.config = config;
        log = logger;
    }

    public async Task<List<DispositivoDescoberto>> VarrerAsync(
        IEnumerable<FaixaDto> faixas,
        IReadOnlyList<string> communities,
        CancellationToken ct,
        bool incluirIcmp = true,
        int leiturasSimultaneas = 30,
        int? bufferRespostaMs = null)
    {
        var alvos = new List<(int? FaixaId, string Ip)>();
        foreach (var faixa in faixas)
            foreach (var ip in Expandir(faixa.Inicio, faixa.Fim).Take(256))
                alvos.Add((faixa.Id, ip));
        return await VarrerAlvosAsync(alvos, communities, ct, incluirIcmp, leiturasSimultaneas, bufferRespostaMs);
    }

    /// <summary>
    /// Resolves literals or names to IPv4 strings, drops blanks, unresolvable entries and repeats,
    /// and tags every target with the same faixaId.
    /// </summary>
    public async Task<List<DispositivoDescoberto>> VarrerIpsAsync(
        IEnumerable<string> ips,
        IReadOnlyList<string> communities,
        CancellationToken ct,
        bool incluirIcmp = true,
        int leiturasSimultaneas = 30,
        int? bufferRespostaMs = null,
        int? faixaId = null)
    {
        var alvos = ips
            .Select(Resolver)
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Distinct()
            .Select(ip => (faixaId, ip));
        return await VarrerAlvosAsync(alvos, communities, ct, incluirIcmp, leiturasSimultaneas, bufferRespostaMs);
    }

    /// <summary>
    /// An empty community list falls back to Dradazo:Community or "public". The timeout comes from
    /// the argument, then from configuration, then defaults to 600 ms. Parallelism is forced into
    /// 1–64, so 0 becomes 1 and 200 becomes 64.
    /// </summary>
    public async Task<List<DispositivoDescoberto>> VarrerAlvosAsync(
        IEnumerable<(int? FaixaId, string Ip)> alvos,
        IReadOnlyList<string> communities,
        CancellationToken ct,
        bool icmpAtivo = true,
        int paralelismo = 30,
        int? timeoutMs = null)
    {
        string defaultCommunity = config["Dradazo:Community"] ?? "public";
        var comunidades = communities.Count > 0
            ? communities.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList()
            : [defaultCommunity];
        int timeout = timeoutMs ?? (int.TryParse(config["Dradazo:TimeoutMs"], out var t) ? t : 600);
        int paralelo = Math.Clamp(paralelismo, 1, 64);

        // Workers add results concurrently, hence a thread-safe bag whose order is arbitrary until
        // sorted below.
        var achados = new System.Collections.Concurrent.ConcurrentBag<DispositivoDescoberto>();
        // When an IP appears in several targets, the first pair wins, so the address is credited
        // to the range listed first.
        var unicos = alvos
            .Where(a => !string.IsNullOrWhiteSpace(a.Ip))
            .GroupBy(a => a.Ip)
            .Select(g => g.First())
            .ToList();
        await Parallel.ForEachAsync(unicos, new ParallelOptions
        {
            MaxDegreeOfParallelism = paralelo,
            CancellationToken = ct
        }, async (alvo, token) =>
        {
            var resultado = await InspecionarAsync(alvo.Ip, alvo.FaixaId, comunidades, timeout, icmpAtivo, token);
            if (resultado is not null) achados.Add(resultado);
        });
        return achados.OrderBy(d => d.Ip).ToList();
    }

    /// <summary>
    /// Runs the ping, the SNMP read and the port check one after another, drops silent hosts,
    /// completes printer data and builds the result record. With icmpAtivo false the ping counts as
    /// offline with no TTL, so only SNMP or the port can reveal the host.
    /// </summary>
    private async Task<DispositivoDescoberto?> InspecionarAsync(string ip, int? faixaId, IReadOnlyList<string> communities, int timeout, bool icmpAtivo, CancellationToken ct)
    {
        var ping = icmpAtivo ? await PingarAsync(ip, timeout, ct) : (Online: false, Ttl: null);
        var snmp = ConsultarSnmp(ip, communities, timeout);
        var porta9100 = await PortaAbertaAsync(ip, 9100, timeout, ct);
        // A host is discarded only when all four signals are absent. A host that ignores ping but
        // has port 9100 open is still reported.
        if (!ping.Online && string.IsNullOrWhiteSpace(snmp.SysDescr) && string.IsNullOrWhiteSpace(snmp.SysName) && !porta9100) return null;
        if (PareceImpressora(snmp, porta9100))
        {
            // ConsultarSnmp already completes printers it recognises by SNMP text alone. These
            // extra passes cover devices flagged only by the open port, or whose first attempt
            // produced no counter or toner value; all communities and versions are retried.
            if (snmp.Paginas is null)
                snmp = snmp with { Paginas = ConsultarPaginas(ip, communities, timeout, snmp.SysDescr) };
            snmp = snmp with { TonerPercent = snmp.TonerPercent ?? ConsultarToner(ip, communities, timeout) };
        }
        // Classificar treats any non-null page count as a printer, so a counter found above
        // settles the type.
        var tipo = Classificar(snmp, porta9100, ping.Ttl);
        log.LogInformation("Host {Ip} tipo={Tipo} nome={Nome} modelo={Modelo} paginas={Paginas} color={Color} toner={Toner} status={Status}", ip, tipo, snmp.SysName, snmp.Modelo, snmp.Paginas, snmp.PaginasColor, snmp.TonerPercent, snmp.Status);
        // A zero or negative faixaId is stored as null. The dictionary carries the raw extras,
        // including values also passed as record fields.
        return new DispositivoDescoberto(faixaId is > 0 ? faixaId : null, ip, tipo, snmp.SysName, snmp.SysObjectId, snmp.Paginas, snmp.TonerPercent, snmp.Mac, snmp.Fabricante, snmp.Modelo, snmp.Serial, new Dictionary<string, object?>
        {
            ["sys_descr"] = snmp.SysDescr,
            ["sys_location"] = snmp.Local,
            ["sys_contact"] = snmp.Contato,
            ["porta_9100"] = porta9100,
            ["toner_percent"] = snmp.TonerPercent,
            ["paginas"] = snmp.Paginas,
            ["paginas_pb"] = snmp.PaginasPb,
            ["paginas_color"] = snmp.PaginasColor,
            ["status_dispositivo"] = snmp.Status,
            ["serial"] = snmp.Serial,
            ["mac"] = snmp.Mac,
            ["modelo"] = snmp.Modelo,
            ["ttl"] = ping.Ttl
        });
    }

    /// <summary>
    /// Returns an IPv4 literal in normalised form. Other input goes through DNS and takes the first
    /// IPv4 address. Blank input, a name with no IPv4 address, or any DNS exception gives null.
    /// </summary>
    public static string? Resolver(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        host = host.Trim();
        if (IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
        try
        {
            var entrada = Dns.GetHostEntry(host);
            return entrada.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Success yields Online with the reply TTL when the reply carries options. Any other status or
    /// any exception counts as offline.
    /// </summary>
    private static async Task<(bool Online, int? Ttl)> PingarAsync(string ip, int timeout, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            var resposta = await ping.SendPingAsync(ip, timeout);
            return resposta.Status == IPStatus.Success
                ? (true, resposta.Options?.Ttl)
                : (false, null);
        }
        catch
        {
        }
        return (false, null);
    }

    /// <summary>
    /// Races the connect against a delay of timeout ms. If the delay wins, or is cancelled through
    /// ct, the result is false and disposing the client abandons the attempt. A refused connect
    /// finishes first but leaves Connected false, so it also gives false.
    /// </summary>
    private static async Task<bool> PortaAbertaAsync(string ip, int porta, int timeout, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            var tarefa = client.ConnectAsync(ip, porta);
            var vencida = await Task.WhenAny(tarefa, Task.Delay(timeout, ct));
            return vencida == tarefa && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For each community, tries v2 and then v1. The first pair whose system-group reply has a
    /// description or a name wins. The result gets a model, a manufacturer and a MAC, and is
    /// completed as a printer when its own text already looks like one. If no pair answers, every
    /// field is null.
    /// </summary>
    private static SnmpLeitura ConsultarSnmp(string ip, IReadOnlyList<string> communities, int timeout)
    {
        foreach (var community in communities)
        foreach (var versao in new[] { VersionCode.V2, VersionCode.V1 })
        {
            try
            {
                // Parsing inside the try means a non-IPv4 string is swallowed and the next pair is
                // tried.
                var endpoint = new IPEndPoint(IPAddress.Parse(ip), 161);
                var resultado = SnmpGet(versao, endpoint, community, timeout,
                    "1.3.6.1.2.1.1.1.0", "1.3.6.1.2.1.1.2.0", "1.3.6.1.2.1.1.4.0", "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.6.0");
                if (resultado is null) continue;
                var descr = SnmpTexto(resultado, "1.3.6.1.2.1.1.1.0");
                var nome = SnmpTexto(resultado, "1.3.6.1.2.1.1.5.0");
                // A reply with both the description and the name blank counts as no answer, so the
                // loop moves on rather than accept an empty identity.
                if (string.IsNullOrWhiteSpace(descr) && string.IsNullOrWhiteSpace(nome)) continue;
                var serial = SnmpTexto(SnmpGet(versao, endpoint, community, timeout, "1.3.6.1.2.1.43.5.1.1.17.1"), "1.3.6.1.2.1.43.5.1.1.17.1");
                // The model comes first from this value, then from the description, then from the
                // name; see ModeloLimpo.
                var printerName = SnmpTexto(SnmpGet(versao, endpoint, community, timeout, "1.3.6.1.2.1.43.5.1.1.16.1"), "1.3.6.1.2.1.43.5.1.1.16.1");
                var modelo = ModeloLimpo(printerName, descr, nome);
                var leitura = new SnmpLeitura(
                    descr,
                    SnmpTexto(resultado, "1.3.6.1.2.1.1.2.0"),
                    nome,
                    null,
                    serial,
                    ExtrairFabricante(descr) ?? ExtrairFabricante(modelo),
                    modelo,
                    LerMac(versao, endpoint, community, timeout),
                    null, null,
                    SnmpTexto(resultado, "1.3.6.1.2.1.1.6.0"),
                    SnmpTexto(resultado, "1.3.6.1.2.1.1.4.0"),
                    null, null);
                // No port information is passed here, so only SNMP text, serial or name can
                // trigger the extra printer queries at this stage.
                return PareceImpressora(leitura, false)
                    ? CompletarImpressora(versao, endpoint, community, timeout, leitura)
                    : leitura;
            }
            catch { }
        }
        return new SnmpLeitura(null, null, null, null, null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Printer queries get more time: the timeout is raised to at least 2500 ms and capped at 8000
    /// ms, so 600 becomes 2500 and 10000 becomes 8000. Values from LerBrother take precedence over
    /// the generic sources. Only LerBrother supplies the black-and-white and colour splits.
    /// </summary>
    private static SnmpLeitura CompletarImpressora(VersionCode versao, IPEndPoint endpoint, string community, int timeout, SnmpLeitura baseLeitura)
    {
        var t = Math.Clamp(timeout, 2500, 8000);
        var brother = LerBrother(versao, endpoint, community, t);
        var paginas = brother.Total ?? LerPaginas(versao, endpoint, community, t, baseLeitura.SysDescr);
        var toner = brother.Toner ?? ConsultarTonerUma(versao, endpoint, community, t);
        var status = LerStatus(versao, endpoint, community, t);
        return baseLeitura with
        {
            Paginas = paginas,
            PaginasPb = brother.Pb,
            PaginasColor = brother.Color,
            TonerPercent = toner,
            Status = status
        };
    }

    /// <summary>
    /// Decodes two octet blobs through BrotherPml.Decodificar and merges the second into the first
    /// without overwriting keys already present. If neither decodes any entry, all four values are
    /// null and callers fall back to other sources.
    /// </summary>
    private static (int? Total, int? Pb, int? Color, int? Toner) LerBrother(VersionCode versao, IPEndPoint endpoint, string community, int timeout)
    {
        var totais = BrotherPml.Decodificar(SnmpOctetos(SnmpGet(versao, endpoint, community, timeout, BrotherPml.OidCounter), BrotherPml.OidCounter));
        var cores = BrotherPml.Decodificar(SnmpOctetos(SnmpGet(versao, endpoint, community, timeout, BrotherPml.OidMaintenance), BrotherPml.OidMaintenance));
        foreach (var (chave, valor) in cores) totais.TryAdd(chave, valor);
        if (totais.Count == 0) return (null, null, null, null);
        return (BrotherPml.PaginasTotal(totais), BrotherPml.PaginasPb(totais), BrotherPml.PaginasColor(totais), BrotherPml.TonerPercent(totais));
    }

    /// <summary>
    /// Tries three OIDs in order and returns the first one that formats as a usable MAC.
    /// </summary>
    private static string? LerMac(VersionCode versao, IPEndPoint endpoint, string community, int timeout)
    {
        foreach (var oid in new[] { "1.3.6.1.2.1.2.2.1.6.1", "1.3.6.1.2.1.2.2.1.6.2", "1.3.6.1.2.1.43.5.1.1.14.1" })
        {
            var bruto = SnmpOctetos(SnmpGet(versao, endpoint, community, timeout, oid), oid);
            var mac = FormatMac(bruto);
            if (mac is not null) return mac;
        }
        return null;
    }

    /// <summary>
    /// Needs at least six bytes and keeps the last six, so an eight-byte value loses its first two.
    /// An all-zero result is rejected. Bytes 00 1B 2C 3D 4E 5F become "00:1B:2C:3D:4E:5F".
    /// </summary>
    private static string? FormatMac(byte[]? bruto)
    {
        if (bruto is null || bruto.Length < 6) return null;
        var final = bruto.TakeLast(6).ToArray();
        if (final.All(b => b == 0)) return null;
        return string.Join(':', final.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Prefers the textual status, matching keywords in a fixed order, so "Ready to print" gives
    /// "Pronta" because "ready" is tested before "print". Unmatched text is kept, cut to 40
    /// characters. Without text, a numeric code from 1 to 5 is mapped, and anything else gives
    /// null.
    /// </summary>
    private static string? LerStatus(VersionCode versao, IPEndPoint endpoint, string community, int timeout)
    {
        var textual = SnmpTexto(SnmpGet(versao, endpoint, community, timeout, "1.3.6.1.2.1.43.16.5.1.2.1.1"), "1.3.6.1.2.1.43.16.5.1.2.1.1");
        if (!string.IsNullOrWhiteSpace(textual))
        {
            var texto = textual.Trim();
            if (texto.Contains("sleep", StringComparison.OrdinalIgnoreCase)) return "Sleep";
            if (texto.Contains("ready", StringComparison.OrdinalIgnoreCase) || texto.Contains("idle", StringComparison.OrdinalIgnoreCase)) return "Pronta";
            if (texto.Contains("wait", StringComparison.OrdinalIgnoreCase)) return "Em espera";
            if (texto.Contains("print", StringComparison.OrdinalIgnoreCase)) return "Imprimindo";
            if (texto.Contains("warm", StringComparison.OrdinalIgnoreCase)) return "Aquecendo";
            return texto.Length <= 40 ? texto : texto[..40];
        }
        // The first returned variable is read whatever its OID.
        var bruto = SnmpInteiro(SnmpGet(versao, endpoint, community, timeout, "1.3.6.1.2.1.25.3.5.1.1.1")?.FirstOrDefault());
        return bruto switch
        {
            3 => "Pronta",
            4 => "Imprimindo",
            5 => "Aquecendo",
            1 => "Outro",
            2 => "Desconhecido",
            _ => null
        };
    }

    /// <summary>
    /// Takes the first source that is non-blank and does not parse as an IP address. It cuts the
    /// source at the first semicolon or line break, trims it and caps it at 120 characters, so
    /// "Model X;FW 1.2" becomes "Model X". A source that starts with a semicolon leaves nothing, so
    /// the next source is tried.
    /// </summary>
    private static string? ModeloLimpo(string? printerName, string? descr, string? sysName)
    {
        foreach (var origem in new[] { printerName, descr, sysName })
        {
            if (string.IsNullOrWhiteSpace(origem) || IPAddress.TryParse(origem, out _)) continue;
            var modelo = origem.Split([';', '\n', '\r'], 2)[0].Trim();
            if (modelo.Length > 120) modelo = modelo[..120].Trim();
            if (modelo.Length > 0) return modelo;
        }
        return null;
    }

    /// <summary>
    /// Prefers the variable with the exact OID and otherwise falls back to the first one returned.
    /// Only an OctetString yields bytes.
    /// </summary>
    private static byte[]? SnmpOctetos(IList<Variable>? resultado, string oid)
    {
        ISnmpData? data = resultado?.FirstOrDefault(v => v.Id.ToString() == oid)?.Data;
        data ??= resultado?.FirstOrDefault()?.Data;
        return data is OctetString oct ? oct.GetRaw() : null;
    }

    /// <summary>
    /// A single attempt with one community and one version, used once ConsultarSnmp has found a
    /// working pair. The first OID is the maximum and the second the current level.
    /// </summary>
    private static int? ConsultarTonerUma(VersionCode versao, IPEndPoint endpoint, string community, int timeout)
    {
        try
        {
            var resultado = SnmpGet(versao, endpoint, community, timeout, "1.3.6.1.2.1.43.11.1.1.8.1.1", "1.3.6.1.2.1.43.11.1.1.9.1.1");
            return CalcularTonerPercent(
                SnmpInteiro(resultado, "1.3.6.1.2.1.43.11.1.1.9.1.1"),
                SnmpInteiro(resultado, "1.3.6.1.2.1.43.11.1.1.8.1.1"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This retry tries v1 before v2, the reverse of the other loops. Only a positive total is
    /// accepted. The LerBrother timeout here has a lower bound of 2500 ms but no upper cap.
    /// </summary>
    private static int? ConsultarPaginas(string ip, IReadOnlyList<string> communities, int timeout, string? sysDescr)
    {
        var endpoint = new IPEndPoint(IPAddress.Parse(ip), 161);
        foreach (var community in communities)
        foreach (var versao in new[] { VersionCode.V1, VersionCode.V2 })
        {
            try
            {
                var brother = LerBrother(versao, endpoint, community, Math.Max(timeout, 2500));
                if (brother.Total is > 0) return brother.Total;
                if (LerPaginas(versao, endpoint, community, timeout, sysDescr) is > 0 and var valor)
                    return valor;
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Sources are tried cheapest first: a batch GET under v2 only, then each standard OID alone,
    /// then vendor OIDs picked from the description, then a v1 walk of the whole subtree. The batch
    /// is limited to v2 because under SNMPv1 one missing OID fails the whole request, while single
    /// GETs need only one OID to answer.
    /// </summary>
    private static int? LerPaginas(VersionCode versao, IPEndPoint endpoint, string community, int timeout, string? sysDescr)
    {
        var t = Math.Clamp(timeout, 2500, 8000);
        if (versao == VersionCode.V2)
        {
            var lote = MelhorContador(SnmpGet(versao, endpoint, community, t, OidsMarkerLife));
            if (lote is > 0) return lote;
        }
        foreach (var oid in OidsMarkerLife)
        {
            var valor = MelhorContador(SnmpGet(versao, endpoint, community, t, oid));
            if (valor is > 0) return valor;
        }

        foreach (var oid in OidsPaginasFabricante(sysDescr))
        {
            var valor = MelhorContador(SnmpGet(versao, endpoint, community, t, oid));
            if (valor is > 0) return valor;
        }

        // Under v2 the chain ends here. The walk collects every entry under the subtree, and
        // MelhorContador takes the largest.
        if (versao != VersionCode.V1) return null;
        try
        {
            var resultados = new List<Variable>();
            Messenger.Walk(VersionCode.V1, endpoint, new OctetString(community),
                new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4"), resultados, t, WalkMode.WithinSubtree);
            var valor = MelhorContador(resultados);
            if (valor is > 0) return valor;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Builds an ordered list of candidate OIDs from keywords in the lower-cased description.
    /// Adicionar skips repeats but keeps insertion order. A blank description matches the first two
    /// keyword groups, so devices with no description still get those candidates.
    /// </summary>
    private static IEnumerable<string> OidsPaginasFabricante(string? descr)
    {
        var d = (descr ?? string.Empty).ToLowerInvariant();
        var oids = new List<string>();
        void Adicionar(params string[] lista)
        {
            foreach (var oid in lista) if (!oids.Contains(oid)) oids.Add(oid);
        }

        var hp = d.Contains("hp") || d.Contains("hewlett") || d.Contains("laserjet")
            || d.Contains("officejet") || d.Contains("deskjet") || d.Contains("pagewide")
            || string.IsNullOrWhiteSpace(d);
        if (hp)
        {
            Adicionar(
                "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.5.0",
                "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.5",
                "1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.1.1.0",
                "1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.1.1",
                "1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.1",
                "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.6.0");
        }

        if (d.Contains("brother") || d.StartsWith("brn") || d.StartsWith("brw") || string.IsNullOrWhiteSpace(d))
        {
            Adicionar(
                "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.17.0",
                "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1.0",
                "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.0");
        }

        if (d.Contains("kyocera"))
            Adicionar("1.3.6.1.4.1.1347.43.10.1.1.12.1.1", "1.3.6.1.4.1.1347.42.2.1.1.1.6.1");
        if (d.Contains("lexmark"))
            Adicionar("1.3.6.1.4.1.641.2.1.5.1", "1.3.6.1.4.1.641.6.4.2.1.1.1");
        if (d.Contains("ricoh") || d.Contains("nashuatec"))
            Adicionar("1.3.6.1.4.1.367.3.2.1.2.19.1.0", "1.3.6.1.4.1.367.3.2.1.2.19.2.0");
        if (d.Contains("canon"))
            Adicionar("1.3.6.1.4.1.1602.1.11.1.3.1.4.101", "1.3.6.1.4.1.1602.1.11.1.3.1.4.201");
        if (d.Contains("zebra"))
            Adicionar("1.3.6.1.4.1.10642.1.13.0", "1.3.6.1.4.1.10642.200.12.1");
        if (d.Contains("epson"))
            Adicionar("1.3.6.1.4.1.1248.1.2.2.27.1.0");
        if (d.Contains("samsung") || d.Contains("xerox"))
            Adicionar("1.3.6.1.4.1.236.11.5.11.53.11.1.1.0", "1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.33");

        return oids;
    }

    /// <summary>
    /// Ignores values of zero or below and of 2,000,000,000 or above, and returns the largest that
    /// remains. [0, 15342, 2100] gives 15342, and a value saturated to int.MaxValue is discarded.
    /// </summary>
    private static int? MelhorContador(IList<Variable>? resultado)
    {
        if (resultado is null || resultado.Count == 0) return null;
        int? melhor = null;
        foreach (var variavel in resultado)
        {
            var valor = SnmpInteiro(variavel);
            if (valor is { } n && n > 0 && n < 2000000000)
                melhor = melhor is null ? n : Math.Max(melhor.Value, n);
        }
        return melhor;
    }

    /// <summary>
    /// Loops over communities and v2/v1 and returns the first percentage that can be computed,
    /// reading the level from .9.1.1 and the maximum from .8.1.1.
    /// </summary>
    private static int? ConsultarToner(string ip, IReadOnlyList<string> communities, int timeout)
    {
        foreach (var community in communities)
        foreach (var versao in new[] { VersionCode.V2, VersionCode.V1 })
        {
            try
            {
                var endpoint = new IPEndPoint(IPAddress.Parse(ip), 161);
                var resultado = SnmpGet(versao, endpoint, community, timeout, "1.3.6.1.2.1.43.11.1.1.8.1.1", "1.3.6.1.2.1.43.11.1.1.9.1.1");
                if (CalcularTonerPercent(
                    SnmpInteiro(resultado, "1.3.6.1.2.1.43.11.1.1.9.1.1"),
                    SnmpInteiro(resultado, "1.3.6.1.2.1.43.11.1.1.8.1.1")) is { } valor) return valor;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Sends one GET for all the OIDs. Timeouts, error replies and any other exception give null,
    /// as does an empty reply, so callers treat null as "no data".
    /// </summary>
    private static IList<Variable>? SnmpGet(VersionCode versao, IPEndPoint endpoint, string community, int timeout, params string[] oids)
    {
        try
        {
            var variaveis = oids.Select(oid => new Variable(new ObjectIdentifier(oid))).ToList();
            var resultado = Messenger.Get(versao, endpoint, new OctetString(community), variaveis, timeout);
            return resultado.Count > 0 ? resultado : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the exact OID only. Placeholder types and their text forms count as missing, and
    /// blank text gives null.
    /// </summary>
    private static string? SnmpTexto(IList<Variable>? resultado, string oid)
    {
        var data = resultado?.FirstOrDefault(v => v.Id.ToString() == oid)?.Data;
        if (data is null || data is Null or NoSuchObject or NoSuchInstance or EndOfMibView) return null;
        var texto = data.ToString()?.Trim();
        return !string.IsNullOrWhiteSpace(texto) && texto != "Null" && texto != "noSuchObject" && texto != "noSuchInstance" ? texto : null;
    }

    private static int? SnmpInteiro(IList<Variable>? resultado, string oid)
    {
        var variavel = resultado?.FirstOrDefault(v => v.Id.ToString() == oid);
        return SnmpInteiro(variavel);
    }

    /// <summary>
    /// Counters and gauges saturate at int.MaxValue. A negative Integer32 gives null. Octet strings
    /// go through InteiroDeOctet, and other types are parsed from their text. Any exception gives
    /// null.
    /// </summary>
    private static int? SnmpInteiro(Variable? variavel)
    {
        var data = variavel?.Data;
        if (data is null || data is Null or NoSuchObject or NoSuchInstance or EndOfMibView) return null;
        try
        {
            return data switch
            {
                Counter32 c32 => ToIntNaoNegativo(c32.ToUInt32()),
                Gauge32 g32 => ToIntNaoNegativo(g32.ToUInt32()),
                Integer32 i32 => i32.ToInt32() < 0 ? null : i32.ToInt32(),
                Counter64 c64 => ToIntNaoNegativo(c64.ToUInt64()),
                OctetString oct => InteiroDeOctet(oct),
                _ => int.TryParse(data.ToString(), out var n) && n >= 0 ? n : null
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Saturates instead of wrapping: 3,000,000,000 becomes 2,147,483,647.
    /// </summary>
    private static int? ToIntNaoNegativo(ulong valor) => valor <= int.MaxValue ? (int)valor : int.MaxValue;
    private static int? ToIntNaoNegativo(uint valor) => valor <= int.MaxValue ? (int)valor : int.MaxValue;

    /// <summary>Interpreta valores INTEGER que chegam como texto ou como octetos binários.</summary>
    private static int? InteiroDeOctet(OctetString oct)
    {
        // An empty value gives null. ASCII text trimmed of NULs and whitespace is tried first,
        // then the library's string form.
        var raw = oct.GetRaw();
        if (raw.Length == 0) return null;

        var texto = System.Text.Encoding.ASCII.GetString(raw).Trim('\0', ' ', '\t', '\r', '\n');
        if (int.TryParse(texto, out var n) && n >= 0) return n;
        if (int.TryParse(oct.ToString()?.Trim(), out var n2) && n2 >= 0) return n2;

        var bruto = raw;
        // With at least two bytes and a first byte from the listed set, that byte is removed. If
        // the next byte, being at most 8, equals the number of bytes after it, it is removed too.
        // For example, a marker followed by 02 01 2C leaves 01 2C, which is 300.
        var possuiSinal = bruto.Length >= 2 && (bruto[0] == 0x21 || bruto[0] is >= 0x40 and <= 0x43 or >= 0xC0 and <= 0xC2);
        if (possuiSinal)
        {
            var semSinal = bruto.AsSpan(1);
            if (semSinal.Length > 1 && semSinal[0] <= 8 && semSinal[0] == semSinal.Length - 1) semSinal = semSinal[1..];
            bruto = semSinal.ToArray();
        }
        // What remains must be 1 to 8 bytes, read big-endian and saturated to int.MaxValue.
        if (bruto.Length is < 1 or > 8) return null;

        ulong valor = 0;
        foreach (var b in bruto) valor = (valor << 8) | b;
        return ToIntNaoNegativo(valor);
    }

    /// <summary>
    /// A null or negative level gives null. With a positive maximum, the level is capped at that
    /// maximum and scaled to 0–100, so 1800 of 6000 gives 30 and 7000 of 6000 gives 100. Without a
    /// maximum, a level of 100 or less is taken as the percentage itself.
    /// </summary>
    private static int? CalcularTonerPercent(int? level, int? max)
    {
        if (level is null or < 0) return null;
        if (max is > 0)
        {
            var percent = (int)Math.Round(100.0 * Math.Min(level.Value, max.Value) / max.Value);
            return Math.Clamp(percent, 0, 100);
        }
        return level <= 100 ? level : null;
    }

    /// <summary>
    /// Any one signal is enough: an open port, a serial, a name prefix, a keyword, or an enterprise
    /// OID prefix in the combined description, name and object id.
    /// </summary>
    private static bool PareceImpressora(SnmpLeitura snmp, bool porta9100)
    {
        if (porta9100 || !string.IsNullOrWhiteSpace(snmp.Serial)) return true;
        var sysName = (snmp.SysName ?? string.Empty).Trim();
        if (sysName.StartsWith("BRN", StringComparison.OrdinalIgnoreCase) || sysName.StartsWith("BRW", StringComparison.OrdinalIgnoreCase)) return true;
        var texto = $"{snmp.SysDescr} {snmp.SysName} {snmp.SysObjectId}".ToLowerInvariant();
        return texto.Contains("printer") || texto.Contains("zebra") || texto.Contains("laserjet")
            || texto.Contains("brother") || texto.Contains("lexmark") || texto.Contains("ricoh")
            || texto.Contains("kyocera") || texto.Contains("epson") || texto.Contains("canon")
            || texto.Contains("xerox") || texto.Contains("officejet") || texto.Contains("deskjet")
            || texto.Contains("pagewide") || texto.Contains("mfp") || texto.Contains("multifunc")
            || texto.Contains("impressora") || texto.Contains("jetdirect")
            || texto.Contains("1.3.6.1.4.1.11.") || texto.Contains("1.3.6.1.4.1.2435")
            || texto.Contains("1.3.6.1.4.1.10642") || texto.Contains("1.3.6.1.4.1.1347")
            || texto.Contains("1.3.6.1.4.1.367") || texto.Contains("1.3.6.1.4.1.641");
    }

    /// <summary>
    /// The keyword list is shorter than in PareceImpressora, so a device completed as a printer by
    /// serial or other keywords ends up "impressora" only if it also has a page count. Otherwise,
    /// switch keywords give "switch". A description containing "windows", or a TTL from 120 to 128,
    /// gives "estacao", so TTL 64 with no keywords gives "host".
    /// </summary>
    private static string Classificar(SnmpLeitura snmp, bool porta9100, int? ttl)
    {
        var texto = (snmp.SysDescr + " " + snmp.SysName).ToLowerInvariant();
        var sysName = (snmp.SysName ?? string.Empty).Trim();
        if (porta9100 || texto.Contains("printer") || texto.Contains("zebra") || texto.Contains("laserjet")
            || texto.Contains("brother") || texto.Contains("lexmark") || texto.Contains("ricoh")
            || texto.Contains("kyocera") || texto.Contains("epson") || snmp.Paginas is not null
            || sysName.StartsWith("BRN", StringComparison.OrdinalIgnoreCase)
            || sysName.StartsWith("BRW", StringComparison.OrdinalIgnoreCase)) return "impressora";
        if (texto.Contains("switch") || texto.Contains("cisco") || texto.Contains("router")) return "switch";
        return texto.Contains("windows") || (ttl is >= 120 and <= 128) ? "estacao" : "host";
    }

    /// <summary>
    /// The first listed name found as a case-insensitive substring wins, so list order matters.
    /// Otherwise the first space-separated word is used, so "Generic Device 5" gives "Generic".
    /// </summary>
    private static string? ExtrairFabricante(string? descr)
    {
        if (string.IsNullOrWhiteSpace(descr)) return null;
        foreach (var marca in new[] { "HP", "Zebra", "Brother", "Lexmark", "Canon", "Epson", "Ricoh", "Kyocera", "Xerox" })
            if (descr.Contains(marca, StringComparison.OrdinalIgnoreCase)) return marca;
        return descr.Split(' ').FirstOrDefault();
    }

    private static IEnumerable<string> Expandir(string inicio, string fim)
    {
        uint a = ParaUInt(inicio), b = ParaUInt(fim);
        if (b < a) (a, b) = (b, a);
        for (var atual = a; atual <= b; atual++) yield return ParaIp(atual);
    }

    private static uint ParaUInt(string ip)
    {
        var bytes = IPAddress.Parse(ip).GetAddressBytes();
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return BitConverter.ToUInt32(bytes);
    }

    /// <summary>
    /// The inverse of ParaUInt: 0xC0A8010B becomes 192.168.1.11.
    /// </summary>
    private static string ParaIp(uint valor)
    {
        var bytes = BitConverter.GetBytes(valor);
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return new IPAddress(bytes).ToString();
    }
}
