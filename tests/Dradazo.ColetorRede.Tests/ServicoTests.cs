using System.Text.Json.Nodes;

namespace Dradazo.ColetorRede.Tests;

[Collection("Rede")]
public sealed class ServicoTests(Ambiente ambiente)
{
    [Fact]
    public async Task PrimeiroCicloEnviaHeartbeatEAVarreduraCompleta()
    {
        var (api, coletor) = await ambiente.CicloAsync();

        // With this data the collector's heartbeat body is an empty JSON object.
        Assert.Equal("heartbeat {}", api.First(l => l.StartsWith("heartbeat")));
        Assert.Contains(coletor, l => l.Contains("Enviados 5 dispositivo(s) ao DRADAZO."));
        // The full scan's upload comes after the commands', so it is the last five devices received.
        var varredura = api.Where(l => l.StartsWith("descoberta ")).TakeLast(5)
            .Select(l => JsonNode.Parse(l["descoberta ".Length..])!);
        Assert.Equal(
        [
            "127.0.0.2 1 impressora 48213 37 Pronta HP|HP LaserJet Pro M404dn|PHBQK12345|3C:2A:F4:A1:5E:01",
            "127.0.0.3 1 impressora 21450 64 Pronta Brother|Brother HL-L8360CDW series|E78123K9N456789|3C:2A:F4:B7:C8:02",
            "127.0.0.4 2 switch    Cisco|Cisco IOS Software, C2960 Software (C2960-LANBASEK9-M), Version 15.0(2)SE11||00:24:C4:A1:B2:00",
            "127.0.0.5 2 host    |||",
            "127.0.0.6  host    |||",
        ], varredura.Select(d =>
            $"{d["ip"]} {d["faixa_id"]} {d["tipo_detectado"]} {d["paginas"]} {d["toner_percent"]} {d["payload"]!["status_dispositivo"]} " +
            $"{d["fabricante"]}|{d["modelo"]}|{d["serial"]}|{d["mac"]}"));
    }

    [Fact]
    public async Task ComandosSaoExecutadosEReportadosComOResultado()
    {
        var (api, _) = await ambiente.CicloAsync();

        // Split into at most four parts, so the JSON body keeps its spaces: "comando 101
        // consultar_ip {...}" gives r[1] = 101, r[2] = consultar_ip and the body in r[3].
        var relatorios = api.Where(l => l.StartsWith("comando ")).Select(l => l.Split(' ', 4))
            .Select(r => (Comando: $"{r[1]} {r[2]}", Corpo: JsonNode.Parse(r[3])!)).ToList();
        // Command 104 is reported as falhou with 0 found, and the next assertion checks that its
        // message carries the JSON type error text.
        Assert.Equal(
            ["101 consultar_ip concluido 2", "102 atualizar_contadores concluido 1", "103 busca_rapida concluido 4", "104 consultar_ip falhou 0"],
            relatorios.Select(r => $"{r.Comando} {r.Corpo["status"]} {r.Corpo["encontrados"]}"));
        Assert.Contains("requires an element of type 'String'", (string)relatorios[3].Corpo["mensagem"]!);
    }

    [Fact]
    public async Task SemTokenEsperaAAtivacaoEComMonitoramentoDesligadoNadaEVarrido()
    {
        using var api = await ambiente.IniciarApiAsync(8001, dados => dados["config"]!["monitoramento_ativo"] = false);
        var pasta = ambiente.CopiarColetor();
        File.WriteAllText(Path.Combine(pasta, "appsettings.json"), """{ "Dradazo": { "ApiUrl": "http://127.0.0.1:8001", "ColetorToken": "" } }""");

        using var coletor = new Processo(Path.Combine(pasta, "Dradazo.ColetorRede"), pasta, null);
        Assert.True(await coletor.EsperarAsync(l => l.Contains("Token da empresa não configurado."), 60), coletor.Texto);
        // No heartbeat is sent while the token is empty.
        Assert.DoesNotContain(api.Linhas, l => l.StartsWith("heartbeat"));

        // Activated while the service waits, as its warning asks: the next cycles send the new token.
        using (var ativacao = new Processo(Path.Combine(pasta, "Dradazo.ColetorRede"), pasta, null, "--config"))
        {
            ativacao.Escrever($"\n{Ambiente.Token}\n");
            Assert.Equal(0, await ativacao.TerminarAsync(60));
        }
        Assert.True(await coletor.EsperarAsync(l => l.Contains("Monitoramento desabilitado no painel. Aguardando."), 90), coletor.Texto);
        Assert.Contains("heartbeat {}", api.Linhas);
        // With monitoring off, the service sends the heartbeat but runs no command and uploads no
        // device.
        Assert.DoesNotContain(api.Linhas, l => l.StartsWith("comando ") || l.StartsWith("descoberta "));
    }
}
