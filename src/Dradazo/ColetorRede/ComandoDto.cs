namespace Dradazo.ColetorRede;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Comando enfileirado pelo DRADAZO (botão Buscar / Consultar IP).</summary>
public sealed record ComandoDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("tipo")] string Tipo,
    [property: JsonPropertyName("payload")] JsonElement Payload);
