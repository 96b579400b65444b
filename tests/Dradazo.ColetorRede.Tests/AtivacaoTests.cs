/*
 * Runs the published collector with --config in a throwaway copy whose appsettings.json holds a
 * known configuration, feeds the prompts through stdin and checks the exit code, the output and
 * the file afterwards. A valid token is saved and the other settings are kept. An empty or refused
 * token gives exit code 1 and leaves the file text unchanged.
 */
using System.Text.Json.Nodes;

namespace Dradazo.ColetorRede.Tests;

[Collection("Rede")]
public sealed class AtivacaoTests(Ambiente ambiente)
{
    /// <summary>
    /// The token is empty and the other values are distinctive, so the success test can see that
    /// they survive. The refusal tests compare the whole file text with this constant.
    /// </summary>
    private const string Configuracao =
        """{ "Dradazo": { "ApiUrl": "http://127.0.0.1:8000", "ColetorToken": "", "IntervaloMinutos": 7, "Community": "interna", "TimeoutMs": 2000 } }""";

    /// <summary>Runs "./Dradazo.ColetorRede --config" in a copy of the published folder, answering its prompts.</summary>
    private async Task<(int Codigo, string Saida, string Arquivo)> Ativar(string respostas)
    {
        // Each run gets its own copy, so editing appsettings.json never touches the shared
        // published folder.
        var pasta = ambiente.CopiarColetor();
        var arquivo = Path.Combine(pasta, "appsettings.json");
        File.WriteAllText(arquivo, Configuracao);
        using var coletor = new Processo(Path.Combine(pasta, "Dradazo.ColetorRede"), pasta, null, "--config");
        // Escrever closes stdin after writing, so any prompt beyond the given answers meets end of
        // input.
        coletor.Escrever(respostas);
        return (await coletor.TerminarAsync(60), coletor.Texto, File.ReadAllText(arquivo));
    }

    [Fact]
    public async Task AtivaComOTokenDaEmpresaEMantemOsParametros()
    {
        // The URL is given with a trailing slash, but ApiUrl is expected without it, so the slash
        // is dropped before saving.
        var (codigo, saida, arquivo) = await Ativar($"http://127.0.0.1:8000/\n{Ambiente.Token}\n");

        Assert.Equal(0, codigo);
        Assert.Contains("Coletor ativado em: Hospital Modelo", saida);
        var dradazo = JsonNode.Parse(arquivo)!["Dradazo"]!;
        Assert.Equal(
            ("http://127.0.0.1:8000", Ambiente.Token, 7, "interna", 2000),
            ((string)dradazo["ApiUrl"]!, (string)dradazo["ColetorToken"]!, (int)dradazo["IntervaloMinutos"]!,
                (string)dradazo["Community"]!, (int)dradazo["TimeoutMs"]!));
    }

    [Theory]
    [InlineData("\n\n", "Instalação recusada: o token da empresa é obrigatório.")]
    [InlineData("\ntoken-de-outra-empresa\n", "Token recusado pelo DRADAZO: Token do coletor inválido para esta empresa.")]
    public async Task TokenVazioOuRecusadoNaoGravaNada(string respostas, string mensagem)
    {
        var (codigo, saida, arquivo) = await Ativar(respostas);

        Assert.Equal(1, codigo);
        Assert.Contains(mensagem, saida);
        Assert.Equal(Configuracao, arquivo);
    }
}
