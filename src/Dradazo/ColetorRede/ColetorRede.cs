/*
 * Holds the data shapes for scanning ranges and reporting devices. Ranges arrive as JSON with
 * lowercase keys, and SNMP results are kept internally with every field nullable. Each device
 * found is emitted with its range id, detected type and an open payload dictionary.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dradazo.ColetorRede;

/// <summary>
/// The property attributes bind the lowercase JSON keys; Inicio and Fim stay strings, not parsed
/// addresses.
/// </summary>
public sealed record FaixaDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("inicio")] string Inicio,
    [property: JsonPropertyName("fim")] string Fim
);

/// <summary>
/// FaixaId is nullable, so a device can be reported with no range.
/// </summary>
public sealed record DispositivoDescoberto(
    int? FaixaId,
    string Ip,
    string TipoDetectado,
    string? SysName,
    string? SysObjectId,
    int? Paginas,
    int? TonerPercent,
    string? Mac,
    string? Fabricante,
    string? Modelo,
    string? Serial,
    Dictionary<string, object?> Payload
);

/// <summary>
/// The trailing parameters default to null, so callers may pass only the first eight.
/// </summary>
internal sealed record SnmpLeitura(
    string? SysDescr,
    string? SysObjectId,
    string? SysName,
    int? Paginas,
    string? Serial,
    string? Fabricante,
    string? Modelo,
    string? Mac,
    int? PaginasPb = null,
    int? PaginasColor = null,
    string? Local = null,
    string? Contato = null,
    string? Status = null,
    int? TonerPercent = null
);
