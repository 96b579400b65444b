namespace Dradazo.ColetorRede;

using System.Text.Json.Serialization;

/// <summary>Parâmetros operacionais vindos do DRADAZO (empresa → rede).</summary>
public sealed record ConfigColetor(
    [property: JsonPropertyName("intervalo_minutos")] int IntervaloMinutos,
    [property: JsonPropertyName("icmp_ativo")] bool IcmpAtivo,
    [property: JsonPropertyName("monitoramento_ativo")] bool MonitoramentoAtivo,
    [property: JsonPropertyName("leituras_simultaneas")] int LeiturasSimultaneas);
