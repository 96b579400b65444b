/*
 * Stand-in for the Lextm.SharpSnmpLib SNMP client library, which the NuGet registry here does not
 * serve: Messenger sends SNMP v1/v2c GetRequest and GetNextRequest messages over UDP, BER-encoded,
 * and decodes the agent's response into the types of Dados.cs. A timeout or a non-zero
 * error-status in a GET throws.
 */
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>
/// Walk ignores its mode argument and always stops at the end of the subtree. WalkMode has only
/// WithinSubtree here, while the library also has Default. Get and Walk each build one BER message
/// through Trocar, send it over UDP and decode the reply through LerResposta, Leitor and Ler.
/// </summary>
public enum WalkMode
{
    WithinSubtree
}

public static class Messenger
{
    private const byte GetRequest = 0xA0;
    private const byte GetNextRequest = 0xA1;
    private const byte GetResponse = 0xA2;

    /// <summary>One GetRequest for all the variables; returns the response's variable bindings.</summary>
    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community,
        IList<Variable> variables, int timeout)
    {
        var (erro, indice, resposta) = Trocar(GetRequest, version, endpoint, community, variables, timeout);
        // A non-zero error-status throws InvalidOperationException in this stub, where the library
        // throws its ErrorException.
        if (erro != 0)
            throw new InvalidOperationException($"O agente {endpoint} respondeu error-status {erro} no índice {indice}.");
        return resposta;
    }

    /// <summary>
    /// GetNextRequests from <paramref name="table"/> on, adding each binding to
    /// <paramref name="list"/> while its OID stays within the subtree; stops on leaving it, on
    /// endOfMibView or on an error-status. Returns how many bindings it added.
    /// </summary>
    public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community,
        ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
    {
        int adicionados = 0;
        var atual = table;
        while (true)
        {
            var (erro, _, resposta) = Trocar(GetNextRequest, version, endpoint, community, [new Variable(atual)], timeout);
            if (erro != 0 || resposta.Count == 0) return adicionados;
            var variavel = resposta[0];
            if (variavel.Data is EndOfMibView || !variavel.Id.Abaixo(table)) return adicionados;
            list.Add(variavel);
            adicionados++;
            atual = variavel.Id;
        }
    }

    /// <summary>
    /// Sends one request and waits up to the timeout for the response that carries the same
    /// request id; other datagrams are ignored.
    /// </summary>
    private static (int Erro, int Indice, IList<Variable> Variaveis) Trocar(byte pdu, VersionCode versao,
        IPEndPoint endpoint, OctetString community, IEnumerable<Variable> variaveis, int timeout)
    {
        int id = Random.Shared.Next(1, int.MaxValue);
        var ligacoes = variaveis.SelectMany(v => Tlv(0x30, [.. Tlv(0x06, Oid(v.Id)), .. Tlv(0x05, [])])).ToArray();
        var mensagem = Tlv(0x30,
        [
            .. Tlv(0x02, Inteiro((int)versao)),
            .. Tlv(0x04, community.GetRaw()),
            .. Tlv(pdu, [.. Tlv(0x02, Inteiro(id)), .. Tlv(0x02, Inteiro(0)), .. Tlv(0x02, Inteiro(0)), .. Tlv(0x30, ligacoes)])
        ]);

        using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(endpoint);
        socket.Send(mensagem);

        var buffer = new byte[65535];
        long limite = Environment.TickCount64 + timeout;
        while (true)
        {
            long resta = limite - Environment.TickCount64;
            // A timeout throws System.TimeoutException here, unlike the library, which throws its
            // own Lextm.SharpSnmpLib.Messaging.TimeoutException.
            if (resta <= 0)
                throw new TimeoutException($"Sem resposta SNMP de {endpoint} em {timeout} ms.");
            socket.ReceiveTimeout = (int)resta;
            int lidos;
            try
            {
                lidos = socket.Receive(buffer);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException($"Sem resposta SNMP de {endpoint} em {timeout} ms.");
            }

            var resposta = LerResposta(buffer[..lidos]);
            if (resposta.Id == id)
                return (resposta.Erro, resposta.Indice, resposta.Variaveis);
        }
    }

    private static (int Id, int Erro, int Indice, IList<Variable> Variaveis) LerResposta(byte[] dados)
    {
        int pos = 0;
        var mensagem = new Leitor(dados, Ler(dados, ref pos, 0x30));
        mensagem.Proximo(0x02);
        mensagem.Proximo(0x04);
        var pdu = new Leitor(dados, mensagem.Proximo(GetResponse));
        int id = (int)Assinado(dados, pdu.Proximo(0x02));
        int erro = (int)Assinado(dados, pdu.Proximo(0x02));
        int indice = (int)Assinado(dados, pdu.Proximo(0x02));
        var lista = new Leitor(dados, pdu.Proximo(0x30));

        var variaveis = new List<Variable>();
        while (!lista.Fim)
        {
            var ligacao = new Leitor(dados, lista.Proximo(0x30));
            var oid = LerOid(dados, ligacao.Proximo(0x06));
            var (tipo, valor) = ligacao.Qualquer();
            variaveis.Add(new Variable(oid, Valor(dados, tipo, valor)));
        }
        return (id, erro, indice, variaveis);
    }

    /// <summary>
    /// Any value type not listed here throws NotSupportedException in this stub, whereas the
    /// library also decodes types such as TimeTicks and IpAddress.
    /// </summary>
    private static ISnmpData Valor(byte[] dados, byte tipo, Range valor) => tipo switch
    {
        0x02 => new Integer32((int)Assinado(dados, valor)),
        0x04 => new OctetString(dados[valor]),
        0x05 => new Null(),
        0x06 => LerOid(dados, valor),
        0x41 => new Counter32((uint)SemSinal(dados, valor)),
        0x42 => new Gauge32((uint)SemSinal(dados, valor)),
        0x46 => new Counter64(SemSinal(dados, valor)),
        0x80 => new NoSuchObject(),
        0x81 => new NoSuchInstance(),
        0x82 => new EndOfMibView(),
        _ => throw new NotSupportedException($"Tipo SNMP 0x{tipo:X2} não suportado.")
    };

    /// <summary>Walks the TLVs inside one constructed value.</summary>
    private sealed class Leitor(byte[] dados, Range conteudo)
    {
        private int _pos = conteudo.Start.Value;

        public bool Fim => _pos >= conteudo.End.Value;

        public Range Proximo(byte tag) => Ler(dados, ref _pos, tag);

        public (byte Tag, Range Conteudo) Qualquer()
        {
            byte tag = dados[_pos];
            return (tag, Ler(dados, ref _pos, tag));
        }
    }

    /// <summary>Reads one TLV of the expected tag at pos and returns where its content lies.</summary>
    private static Range Ler(byte[] dados, ref int pos, byte tag)
    {
        if (dados[pos] != tag)
            throw new InvalidDataException($"Esperado tag 0x{tag:X2}, veio 0x{dados[pos]:X2}.");
        pos++;
        int tamanho = dados[pos++];
        if (tamanho >= 0x80)
        {
            int octetos = tamanho & 0x7F;
            tamanho = 0;
            for (int i = 0; i < octetos; i++)
                tamanho = (tamanho << 8) | dados[pos++];
        }
        if (pos + tamanho > dados.Length)
            throw new InvalidDataException("Mensagem SNMP truncada.");
        var conteudo = new Range(pos, pos + tamanho);
        pos += tamanho;
        return conteudo;
    }

    private static long Assinado(byte[] dados, Range valor)
    {
        var bytes = dados[valor];
        long v = bytes.Length > 0 && bytes[0] >= 0x80 ? -1 : 0;
        foreach (byte b in bytes)
            v = (v << 8) | b;
        return v;
    }

    private static ulong SemSinal(byte[] dados, Range valor)
    {
        ulong v = 0;
        foreach (byte b in dados[valor])
            v = (v << 8) | b;
        return v;
    }

    private static ObjectIdentifier LerOid(byte[] dados, Range valor)
    {
        var arcos = new List<uint>();
        uint atual = 0;
        foreach (byte b in dados[valor])
        {
            atual = (atual << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) != 0)
                continue;
            if (arcos.Count == 0)
                arcos.AddRange(atual < 80 ? [atual / 40, atual % 40] : [2, atual - 80]);
            else
                arcos.Add(atual);
            atual = 0;
        }
        return new ObjectIdentifier(arcos.ToArray());
    }

    private static byte[] Tlv(byte tag, byte[] conteudo)
    {
        int n = conteudo.Length;
        byte[] tamanho = n < 0x80 ? [(byte)n] : n < 0x100 ? [0x81, (byte)n] : [0x82, (byte)(n >> 8), (byte)n];
        return [tag, .. tamanho, .. conteudo];
    }

    /// <summary>Minimal two's-complement bytes, big-endian.</summary>
    private static byte[] Inteiro(int valor)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)valor);
            valor >>= 8;
        }
        while (!(valor == 0 && bytes[0] < 0x80 || valor == -1 && bytes[0] >= 0x80));
        return [.. bytes];
    }

    /// <summary>The first two arcs share one sub-identifier; each is then written in base 128.</summary>
    private static byte[] Oid(ObjectIdentifier oid)
    {
        var arcos = oid.Arcos;
        var saida = new List<byte>();
        foreach (uint arco in arcos.Skip(2).Prepend(arcos[0] * 40 + arcos[1]))
        {
            var grupo = new Stack<byte>();
            grupo.Push((byte)(arco & 0x7F));
            for (uint resto = arco >> 7; resto > 0; resto >>= 7)
                grupo.Push((byte)(0x80 | (resto & 0x7F)));
            saida.AddRange(grupo);
        }
        return [.. saida];
    }
}
