// Stand-in for Microsoft SQL Server: the TDS side. It answers prelogin (no encryption), login, SQL batches
// and RPC calls (sp_executesql with typed parameters, stored procedures by name) and writes each result
// set with real column types. Statements run through Engine on SQLite.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public enum ColType { Int, BigInt, Bit, Float, DateTime, NVarChar, VarBinary }

public class ResultSet
{
    public List<string> Names = new();
    public List<ColType> Types = new();
    public List<object[]> Rows = new();
}

// One executed statement: a result set, or the count of rows it changed.
public class StatementResult
{
    public ResultSet Set;
    public long Count;
}

class TdsSession
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly NetworkStream stream;
    readonly Engine engine;
    readonly Session session;
    byte packetId;

    public TdsSession(TcpClient client, Engine engine)
    {
        client.NoDelay = true;
        stream = client.GetStream();
        this.engine = engine;
        session = engine.Open();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, data) = ReadMessage();
                if (data == null) break;
                switch (type)
                {
                    case 0x12: Send(0x04, Prelogin()); break;
                    // Any login is acknowledged without checking the user name or password, unlike
                    // SQL Server, which authenticates before it acknowledges a login.
                    case 0x10: Send(0x04, LoginAck()); break;
                    case 0x01: Send(0x04, Batch(data)); break;
                    case 0x03: Send(0x04, Rpc(data)); break;
                    case 0x06: Send(0x04, Done(0xFD, 0x0020, 0)); break;
                    default: Send(0x04, Done(0xFD, 0, 0)); break;
                }
            }
        }
        catch (IOException) { }
        finally { session.Dispose(); stream.Dispose(); }
    }

    (byte, byte[]) ReadMessage()
    {
        var ms = new MemoryStream();
        byte type = 0;
        while (true)
        {
            var h = ReadExact(8);
            if (h == null) return (0, null);
            type = h[0];
            int len = (h[2] << 8) | h[3];
            var body = ReadExact(len - 8);
            if (body == null) return (0, null);
            ms.Write(body);
            if ((h[1] & 1) != 0) return (type, ms.ToArray());
        }
    }

    byte[] ReadExact(int n)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = stream.Read(buf, got, n - got);
            if (r <= 0) return null;
            got += r;
        }
        return buf;
    }

    void Send(byte type, byte[] payload)
    {
        int pos = 0;
        do
        {
            int chunk = Math.Min(PacketSize - 8, payload.Length - pos);
            bool last = pos + chunk >= payload.Length;
            var packet = new byte[chunk + 8];
            new byte[] { type, (byte)(last ? 1 : 0), (byte)((chunk + 8) >> 8), (byte)(chunk + 8), 0, 0, ++packetId, 0 }.CopyTo(packet, 0);
            Array.Copy(payload, pos, packet, 8, chunk);
            stream.Write(packet);
            pos += chunk;
        } while (pos < payload.Length);
        stream.Flush();
    }

    static byte[] Prelogin()
    {
        // options: version, encryption (not supported), instance, thread id, MARS
        var data = new List<byte[]> { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var w = new BinaryWriter(new MemoryStream());
        int offset = data.Count * 5 + 1;
        for (int i = 0; i < data.Count; i++)
        {
            w.Write((byte)i);
            w.Write((byte)(offset >> 8)); w.Write((byte)offset);
            w.Write((byte)(data[i].Length >> 8)); w.Write((byte)data[i].Length);
            offset += data[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var d in data) w.Write(d);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    byte[] LoginAck()
    {
        var w = new BinaryWriter(new MemoryStream());
        EnvChange(w, 1, BVarChar(engine.DatabaseName), BVarChar("master"));
        EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
        EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        var prog = BVarChar("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + prog.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write(prog);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        w.Write(Done(0xFD, 0, 0));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    static byte[] BVarChar(string s)
    {
        var b = Encoding.Unicode.GetBytes(s);
        return new[] { (byte)s.Length }.Concat(b).ToArray();
    }

    static byte[] Done(byte token, ushort status, long count)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(count);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static int SkipAllHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    byte[] Batch(byte[] data)
    {
        int start = SkipAllHeaders(data);
        string sql = Encoding.Unicode.GetString(data, start, data.Length - start);
        return Results(() => session.Execute(sql, new Dictionary<string, object>()), false);
    }

    byte[] Rpc(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        r.BaseStream.Position = SkipAllHeaders(data);
        ushort nameLen = r.ReadUInt16();
        string proc = nameLen == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
        r.ReadUInt16();
        var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<object>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            object value = ReadValue(r);
            ordered.Add(value);
            if (name != "") named[name] = value;
        }
        if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            string sql = (string)ordered[0];
            named.Remove("@stmt"); named.Remove("@params");
            return Results(() => session.Execute(sql, named), true);
        }
        return Results(() => session.Call(proc, named), true);
    }

    byte[] Results(Func<List<StatementResult>> run, bool rpc)
    {
        var w = new BinaryWriter(new MemoryStream());
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            var results = run();
            for (int i = 0; i < results.Count; i++)
            {
                bool more = rpc || i < results.Count - 1;
                if (results[i].Set != null)
                {
                    WriteSet(w, results[i].Set);
                    w.Write(Done(done, (ushort)((more ? 1 : 0) | 0x10), results[i].Set.Rows.Count));
                }
                else w.Write(Done(done, (ushort)((more ? 1 : 0) | 0x10), results[i].Count));
            }
            if (rpc)
            {
                // The return status is always 0 and no output parameter values follow, where SQL
                // Server sends the procedure's RETURN value and a return-value token for each
                // output parameter.
                w.Write((byte)0x79); w.Write(0);
                w.Write(Done(0xFE, 0, 0));
            }
            else if (results.Count == 0) w.Write(Done(0xFD, 0, 0));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            var msg = Encoding.Unicode.GetBytes(ex.Message);
            var server = BVarChar("standin");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length + server.Length + 1 + 4));
            // Every failure goes out as error 50000, state 1, severity 16, whatever went wrong,
            // where SQL Server sends the number, state and severity of the actual error.
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)(msg.Length / 2)); w.Write(msg);
            w.Write(server); w.Write((byte)0); w.Write(1);
            w.Write(Done(rpc ? (byte)0xFE : (byte)0xFD, 0x0002, 0));
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static object ReadValue(BinaryReader r)
    {
        byte t = r.ReadByte();
        switch (t)
        {
            case 0x30: return (long)r.ReadByte();
            case 0x32: return r.ReadByte() != 0;
            case 0x34: return (long)r.ReadInt16();
            case 0x38: return (long)r.ReadInt32();
            case 0x7F: return r.ReadInt64();
            case 0x3B: return (double)r.ReadSingle();
            case 0x3E: return r.ReadDouble();
            case 0x3D: return ReadDateTime(r, 8);
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                {
                    r.ReadByte();
                    int len = r.ReadByte();
                    if (len == 0) return null;
                    switch (t)
                    {
                        case 0x26: return len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : r.ReadInt64();
                        case 0x68: return r.ReadByte() != 0;
                        case 0x6D: return len == 4 ? r.ReadSingle() : r.ReadDouble();
                        case 0x6F: return ReadDateTime(r, len);
                        case 0x6E: return len == 4 ? r.ReadInt32() / 10000.0 : ((long)r.ReadInt32() << 32 | r.ReadUInt32()) / 10000.0;
                        default: return new Guid(r.ReadBytes(len)).ToString();
                    }
                }
            case 0x6A: case 0x6C:
                {
                    r.ReadByte(); r.ReadByte(); byte scale = r.ReadByte();
                    int len = r.ReadByte();
                    if (len == 0) return null;
                    bool positive = r.ReadByte() == 1;
                    var mag = new System.Numerics.BigInteger(r.ReadBytes(len - 1), isUnsigned: true);
                    double v = (double)mag / Math.Pow(10, scale);
                    return positive ? v : -v;
                }
            case 0x28:
                {
                    int len = r.ReadByte();
                    if (len == 0) return null;
                    return new DateTime(1, 1, 1).AddDays(ReadUInt24(r));
                }
            case 0x2A:
                {
                    byte scale = r.ReadByte();
                    int len = r.ReadByte();
                    if (len == 0) return null;
                    var tb = r.ReadBytes(len - 3);
                    long ticks = 0;
                    for (int i = tb.Length - 1; i >= 0; i--) ticks = ticks * 256 + tb[i];
                    for (int i = scale; i < 7; i++) ticks *= 10;
                    return new DateTime(1, 1, 1).AddDays(ReadUInt24(r)).AddTicks(ticks);
                }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    ushort max = r.ReadUInt16();
                    r.ReadBytes(5);
                    var bytes = max == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                    if (bytes == null) return null;
                    return t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
            case 0xA5: case 0xAD:
                {
                    ushort max = r.ReadUInt16();
                    return max == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                }
            case 0x23: case 0x63: case 0x22:
                {
                    r.ReadInt32();
                    if (t != 0x22) r.ReadBytes(5);
                    int len = r.ReadInt32();
                    if (len == -1) return null;
                    var bytes = r.ReadBytes(len);
                    return t == 0x22 ? bytes : t == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
            default: throw new NotSupportedException("parameter type 0x" + t.ToString("X2"));
        }
    }

    static int ReadUInt24(BinaryReader r) { var b = r.ReadBytes(3); return b[0] | b[1] << 8 | b[2] << 16; }

    static DateTime ReadDateTime(BinaryReader r, int len)
    {
        if (len == 4) return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
        int days = r.ReadInt32();
        uint ticks = r.ReadUInt32();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
    }

    static byte[] ReadShortBytes(BinaryReader r)
    {
        ushort len = r.ReadUInt16();
        return len == 0xFFFF ? null : r.ReadBytes(len);
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        ulong total = r.ReadUInt64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint len = r.ReadUInt32(); len != 0; len = r.ReadUInt32()) ms.Write(r.ReadBytes((int)len));
        return ms.ToArray();
    }

    static void WriteSet(BinaryWriter w, ResultSet set)
    {
        var plp = new bool[set.Types.Count];
        for (int c = 0; c < set.Types.Count; c++)
            plp[c] = set.Types[c] == ColType.VarBinary || set.Types[c] == ColType.NVarChar && set.Rows.Any(row => row[c] is string s && s.Length > 4000);
        w.Write((byte)0x81);
        w.Write((ushort)set.Names.Count);
        for (int c = 0; c < set.Names.Count; c++)
        {
            // Every column is marked nullable here, where SQL Server reports each column's real
            // nullability.
            w.Write(0); w.Write((ushort)0x0001);
            switch (set.Types[c])
            {
                case ColType.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                case ColType.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                case ColType.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case ColType.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case ColType.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case ColType.NVarChar: w.Write((byte)0xE7); w.Write(plp[c] ? (ushort)0xFFFF : (ushort)8000); w.Write(Collation); break;
                case ColType.VarBinary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            }
            string name = set.Names[c].Length > 128 ? set.Names[c].Substring(0, 128) : set.Names[c];
            w.Write(BVarChar(name));
        }
        foreach (var row in set.Rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < row.Length; c++) WriteCell(w, set.Types[c], row[c], plp[c]);
        }
    }

    static void WriteCell(BinaryWriter w, ColType type, object v, bool plp)
    {
        if (v == null)
        {
            if (plp) w.Write(ulong.MaxValue);
            else if (type == ColType.NVarChar) w.Write((ushort)0xFFFF);
            else w.Write((byte)0);
            return;
        }
        switch (type)
        {
            case ColType.Int: w.Write((byte)4); w.Write((int)(long)v); break;
            case ColType.BigInt: w.Write((byte)8); w.Write((long)v); break;
            case ColType.Bit: w.Write((byte)1); w.Write((byte)((long)v != 0 ? 1 : 0)); break;
            case ColType.Float: w.Write((byte)8); w.Write((double)v); break;
            case ColType.DateTime:
                {
                    var d = (DateTime)v;
                    var day = new DateTime(1900, 1, 1);
                    w.Write((byte)8);
                    w.Write((int)(d.Date - day).TotalDays);
                    w.Write((uint)Math.Round((d - d.Date).TotalMilliseconds * 0.3));
                    break;
                }
            case ColType.NVarChar:
                {
                    var b = Encoding.Unicode.GetBytes((string)v);
                    if (plp) WritePlp(w, b);
                    else { w.Write((ushort)b.Length); w.Write(b); }
                    break;
                }
            case ColType.VarBinary: WritePlp(w, (byte[])v); break;
        }
    }

    static void WritePlp(BinaryWriter w, byte[] b)
    {
        w.Write((ulong)b.Length);
        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
        w.Write(0);
    }
}
