// TDS packet framing and token writing for the SQL Server stand-in (MS-TDS 2.2.3 and 2.2.7).
using System.Text;

namespace SqlServerStandIn;

/// <summary>Reads the fields of one client message.</summary>
class TdsReader
{
    readonly byte[] data;
    public int Pos;
    public TdsReader(byte[] data, int pos = 0) { this.data = data; Pos = pos; }
    public bool End => Pos >= data.Length;
    public byte Byte() => data[Pos++];
    public ushort UShort() { ushort v = BitConverter.ToUInt16(data, Pos); Pos += 2; return v; }
    public int Int() { int v = BitConverter.ToInt32(data, Pos); Pos += 4; return v; }
    public long Long() { long v = BitConverter.ToInt64(data, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(data, Pos, b, 0, n); Pos += n; return b; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarchar() => Unicode(Byte());
    public string Rest() => Encoding.Unicode.GetString(data, Pos, data.Length - Pos);

    /// <summary>ALL_HEADERS: returns the transaction descriptor it carries.</summary>
    public long AllHeaders()
    {
        int start = Pos, total = Int();
        long descriptor = 0;
        while (Pos < start + total)
        {
            int length = Int();
            ushort type = UShort();
            if (type == 2) descriptor = BitConverter.ToInt64(data, Pos);
            Pos += length - 6;
        }
        Pos = start + total;
        return descriptor;
    }
}

/// <summary>Builds a token stream and sends it as tabular-result packets.</summary>
class TdsWriter
{
    public const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF,
        ReturnStatus = 0x79, EnvChange = 0xE3, LoginAck = 0xAD, Error = 0xAA;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly MemoryStream ms = new();
    public void Byte(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarchar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void DoneToken(byte token, ushort status, int curCmd, long count)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(count);
    }

    /// <summary>ENVCHANGE with B_VARBYTE values (collation, transactions).</summary>
    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(EnvChange); UShort(3 + newValue.Length + oldValue.Length); Byte(type);
        Byte((byte)newValue.Length); Bytes(newValue); Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    /// <summary>ENVCHANGE with B_VARCHAR values (database, packet size).</summary>
    public void EnvChangeChars(byte type, string newValue, string oldValue)
    {
        Byte(EnvChange); UShort(3 + 2 * (newValue.Length + oldValue.Length)); Byte(type);
        BVarchar(newValue); BVarchar(oldValue);
    }

    /// <summary>An ERROR token (class 16, so SqlClient raises SqlException) and a DONE with DONE_ERROR.</summary>
    public void Failure(string message, byte doneToken)
    {
        var t = new TdsWriter();
        t.Int(50000); t.Byte(1); t.Byte(16); t.UsVarchar(message); t.BVarchar("SQLITE"); t.BVarchar(""); t.Int(1);
        byte[] body = t.ms.ToArray();
        Byte(Error); UShort(body.Length); Bytes(body);
        DoneToken(doneToken, DoneError, 0, 0);
    }

    public void Send(Stream stream, byte type = 0x04)
    {
        byte[] payload = ms.ToArray();
        // Payloads are cut into packets of a fixed 4096 bytes, 8 of them header, whereas SQL
        // Server uses the packet size agreed at login.
        const int max = 4096 - 8;
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - offset);
            bool last = offset + n >= payload.Length;
            // The SPID bytes (fifth and sixth) are always zero here, while SQL Server puts the
            // session's SPID in the packets it sends.
            byte[] header = { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 };
            stream.Write(header, 0, 8);
            stream.Write(payload, offset, n);
            offset += n;
        } while (offset < payload.Length);
        stream.Flush();
        ms.SetLength(0);
    }
}
