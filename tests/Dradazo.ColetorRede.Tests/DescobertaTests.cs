using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dradazo.ColetorRede.Tests;

[Collection("Rede")]
public sealed class DescobertaTests
{
    /// <summary>The discoverer as Program.cs registers it, with the program's configuration and logger.</summary>
    private static DescobridorRede Descobridor()
    {
        // The discoverer is resolved from a host, so its constructor gets configuration and
        // logging the way the program provides them, plus the TimeoutMs set below.
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration["Dradazo:TimeoutMs"] = "800";
        builder.Services.AddSingleton<DescobridorRede>();
        return builder.Build().Services.GetRequiredService<DescobridorRede>();
    }

    [Fact]
    public async Task VarreFaixaEClassificaImpressorasSwitchEHost()
    {
        // A community that is not public comes first, and every device still returns its data with
        // public.
        var achados = await Descobridor().VarrerAsync(
            [new FaixaDto(3, "Teste", "127.0.0.2", "127.0.0.5")], ["errada", "public"], CancellationToken.None);

        Assert.Equal(
        [
            "127.0.0.2 3 impressora NPI3A5F21 48213 pb= cor= 37 Pronta HP|HP LaserJet Pro M404dn|PHBQK12345|3C:2A:F4:A1:5E:01",
            "127.0.0.3 3 impressora BRN3C2AF4B7C802 21450 pb=15300 cor=6150 64 Pronta Brother|Brother HL-L8360CDW series|E78123K9N456789|3C:2A:F4:B7:C8:02",
            "127.0.0.4 3 switch SW-CORE-01  pb= cor=   Cisco|Cisco IOS Software, C2960 Software (C2960-LANBASEK9-M), Version 15.0(2)SE11||00:24:C4:A1:B2:00",
            "127.0.0.5 3 host   pb= cor=   |||",
        ], achados.Select(d =>
            $"{d.Ip} {d.FaixaId} {d.TipoDetectado} {d.SysName} {d.Paginas} pb={d.Payload["paginas_pb"]} cor={d.Payload["paginas_color"]} " +
            $"{d.TonerPercent} {d.Payload["status_dispositivo"]} {d.Fabricante}|{d.Modelo}|{d.Serial}|{d.Mac}"));
    }

    [Fact]
    public async Task AlvosPorNomeSemRepetidosEFaixaDeTrasParaFrente()
    {
        var descobridor = Descobridor();

        var porNome = await descobridor.VarrerIpsAsync(["localhost", " ", "127.0.0.1"], ["public"], CancellationToken.None);
        Assert.Equal("127.0.0.1", Assert.Single(porNome).Ip);

        // The start address is greater than the end, yet both addresses are scanned and come back
        // in ascending order.
        var invertida = await descobridor.VarrerAsync(
            [new FaixaDto(5, "Invertida", "127.0.0.5", "127.0.0.4")], ["public"], CancellationToken.None);
        Assert.Equal(["127.0.0.4", "127.0.0.5"], invertida.Select(d => d.Ip));
    }

    [Fact]
    public void BrotherPmlPulaRuidoEFfEIgnoraEntradaCurta()
    {
        // Noise and an FF before the first record, an FF between records, FF FF FF inside a value.
        var mapa = BrotherPml.Decodificar(
            [0x7E, 0xFF, 0x00, 0x01, 0x04, 0x00, 0x00, 0x01, 0x2C, 0xFF, 0x81, 0x01, 0x04, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x32]);
        // 00 00 01 2C is 300 pages, and the second record's value ends in 32, which is 50 percent.
        Assert.Equal((300, 50), (BrotherPml.PaginasTotal(mapa), BrotherPml.TonerPercent(mapa)));

        // An FF right after 01 04 ends that record without a value; the next one is still read.
        Assert.Equal([KeyValuePair.Create(1, 7)],
            BrotherPml.Decodificar([0x02, 0x01, 0x04, 0xFF, 0x01, 0x01, 0x04, 0x00, 0x00, 0x00, 0x07]));

        // Only three value bytes follow 01 04, so no record is produced.
        Assert.Empty(BrotherPml.Decodificar([0x00, 0x01, 0x04, 0x00, 0x00, 0x01]));
        // A value with the top bit set, 80 00 00 00, yields no page total.
        Assert.Null(BrotherPml.PaginasTotal(BrotherPml.Decodificar([0x00, 0x01, 0x04, 0x80, 0x00, 0x00, 0x00])));
    }
}
