/*
 * Stand-in for the Lextm.SharpSnmpLib SNMP client library, which the NuGet registry here does not
 * serve: only the data types and members that the collector calls. The values are what the agent
 * answered, decoded from BER by Messenger.
 */
namespace Lextm.SharpSnmpLib;

/// <summary>SNMP versions; the value is the one carried in the message's version field.</summary>
public enum VersionCode
{
    V1 = 0,
    V2 = 1
}

/// <summary>Any value that a variable binding can carry.</summary>
public interface ISnmpData
{
}

public sealed class ObjectIdentifier : ISnmpData
{
    public ObjectIdentifier(string texto)
        : this(texto.Trim().Trim('.').Split('.').Select(uint.Parse).ToArray())
    {
    }

    internal ObjectIdentifier(uint[] arcos) => Arcos = arcos;

    internal uint[] Arcos { get; }

    /// <summary>True when this OID lies below <paramref name="raiz"/> (and is not the root itself).</summary>
    internal bool Abaixo(ObjectIdentifier raiz)
        => Arcos.Length > raiz.Arcos.Length && Arcos.Take(raiz.Arcos.Length).SequenceEqual(raiz.Arcos);

    /// <summary>Dotted text with no leading dot, as "1.3.6.1.2.1.1.1.0".</summary>
    public override string ToString() => string.Join('.', Arcos);
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _bruto;

    public OctetString(string texto) : this(System.Text.Encoding.UTF8.GetBytes(texto))
    {
    }

    internal OctetString(byte[] bruto) => _bruto = bruto;

    public byte[] GetRaw() => (byte[])_bruto.Clone();

    public override string ToString() => System.Text.Encoding.UTF8.GetString(_bruto);
}

public sealed class Integer32(int valor) : ISnmpData
{
    public int ToInt32() => valor;

    public override string ToString() => valor.ToString();
}

public sealed class Counter32(uint valor) : ISnmpData
{
    public uint ToUInt32() => valor;

    public override string ToString() => valor.ToString();
}

public sealed class Gauge32(uint valor) : ISnmpData
{
    public uint ToUInt32() => valor;

    public override string ToString() => valor.ToString();
}

public sealed class Counter64(ulong valor) : ISnmpData
{
    public ulong ToUInt64() => valor;

    public override string ToString() => valor.ToString();
}

public sealed class Null : ISnmpData
{
    public override string ToString() => "Null";
}

public sealed class NoSuchObject : ISnmpData
{
    public override string ToString() => "noSuchObject";
}

public sealed class NoSuchInstance : ISnmpData
{
    public override string ToString() => "noSuchInstance";
}

public sealed class EndOfMibView : ISnmpData
{
    public override string ToString() => "endOfMibView";
}

/// <summary>One variable binding: an OID and its value (Null in a request).</summary>
public sealed class Variable(ObjectIdentifier id, ISnmpData data)
{
    public Variable(ObjectIdentifier id) : this(id, new Null())
    {
    }

    public ObjectIdentifier Id { get; } = id;

    public ISnmpData Data { get; } = data;
}
