/*
 * Turns the raw bytes of a Brother meter value into a table from code to number, then picks page
 * totals and a toner level out of that table. Decodificar must run first, because the other public
 * methods only read the table it builds. Each of them returns null when its code is missing or the
 * value is out of range.
 */
namespace Dradazo.ColetorRede;

/// <summary>
/// Decodifica a árvore Printer Meter Language (PML) que as impressoras Brother expõem em
/// <c>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.*</c>. Cada registro é um código seguido de <c>01 04</c> e de
/// até 4 octetos de valor.
/// </summary>
internal static class BrotherPml
{
    /// <summary>Contador total da impressora.</summary>
    public const string OidCounter = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.10.0";

    /// <summary>Percentual de vida do kit de manutenção.</summary>
    public const string OidMaintenance = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8.0";

    /// <summary>Decodifica o OBJECT-VALUE bruto numa tabela “código PML → valor em uso”.</summary>
    public static Dictionary<int, int> Decodificar(byte[] bruto)
    {
        var mapa = new Dictionary<int, int>();
        // With fewer than seven bytes there is no room for a code, its 01 04 marker and a value,
        // so an empty table comes back.
        if (bruto is null || bruto.Length < 7)
            return mapa;

        int i = 0;
        // A record is read only while at least seven bytes remain from its code byte. Any FF byte,
        // or any byte not followed by 01 04, is skipped one at a time, so the scan can pick up
        // again after noise.
        while (i + 6 < bruto.Length)
        {
            // O código não é FF e vem seguido de 01 04 = opaco, 4 octetos de valor.
            if (bruto[i] == 0xFF) { i++; continue; }
            if (bruto[i + 1] != 0x01 || bruto[i + 2] != 0x04) { i++; continue; }

            byte code = bruto[i];
            i += 3;

            var grupos = new List<byte>(4);
            while (grupos.Count < 4 && i < bruto.Length)
            {
                // Descarta a sequência FF FF FF.
                if (i + 2 < bruto.Length && bruto[i] == 0xFF && bruto[i + 1] == 0xFF && bruto[i + 2] == 0xFF)
                {
                    i += 3;
                    continue;
                }

                // FF antes do primeiro grupo: encerra sem engolir.
                if (bruto[i] == 0xFF && grupos.Count == 0)
                    break;

                grupos.Add(bruto[i]);
                i++;
            }

            // When an FF stopped collection before any value byte, i still points at that FF, so
            // the outer loop skips it next and this record adds nothing.
            if (grupos.Count == 0)
                continue;

            // Bytes are joined big-endian, so 00 00 01 2C gives 0x12C = 300. A first byte of 0x80
            // or more makes the int negative, and ValorPositivo rejects that.
            int valor = 0;
            foreach (byte g in grupos)
                valor = (valor << 8) | g;

            // A code that appears twice keeps the last value read.
            mapa[code] = valor;
        }

        return mapa;
    }

    /// <summary>Total de páginas impressas (código 0).</summary>
    public static int? PaginasTotal(IReadOnlyDictionary<int, int> mapa) => ValorPositivo(mapa, 0);

    /// <summary>Páginas monocromáticas (código 1).</summary>
    public static int? PaginasPb(IReadOnlyDictionary<int, int> mapa) => ValorPositivo(mapa, 1);

    /// <summary>Páginas coloridas (código 2).</summary>
    public static int? PaginasColor(IReadOnlyDictionary<int, int> mapa) => ValorPositivo(mapa, 2);

    /// <summary>Primeiro nível de toner válido (0 a 100) entre os códigos 129 a 132, nessa ordem.</summary>
    public static int? TonerPercent(IReadOnlyDictionary<int, int> mapa)
    {
        foreach (int id in new[] { 129, 130, 131, 132 })
        {
            if (mapa.TryGetValue(id, out int valor) && valor >= 0 && valor <= 100)
                return valor;
        }

        return null;
    }

    /// <summary>
    /// Missing codes, zero and negative results all give null, as does anything at or above
    /// 2000000000.
    /// </summary>
    private static int? ValorPositivo(IReadOnlyDictionary<int, int> mapa, int id)
        => mapa.TryGetValue(id, out int valor) && valor > 0 && valor < 2000000000 ? valor : null;
}
