// Stand-in SQL Server: one client connection: PRELOGIN (and TLS), LOGIN7, SQL batches, RPC, bulk load, transactions, attention.
using System.Text;

namespace SqlServerStandIn;

public sealed class Session
{
    private const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, BulkLoad = 0x07, Transaction = 0x0E, Login7 = 0x10, PreLogin = 0x12;
    private const byte EncryptOff = 0x00, EncryptOn = 0x01, EncryptNotSupported = 0x02;
    private static int nextSpid = 51;

    private readonly Stream network;
    private readonly Engine engine;
    private readonly int spid = Interlocked.Increment(ref nextSpid);
    private Stream stream;
    private bool loginOnly;
    private int packetSize = 4096;
    private Db? db;
    private BulkTarget? bulk;

    public Session(Stream stream, Engine engine)
    {
        this.network = this.stream = stream;
        this.engine = engine;
    }

    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                (byte type, byte status, byte[] payload)? message = await this.ReadMessageAsync();
                if (message == null) return;
                (byte type, byte status, byte[] payload) = message.Value;
                if ((status & 0x18) != 0) this.db?.Reset();
                var w = new TdsWriter();
                switch (type)
                {
                    case PreLogin:
                        byte encryption = this.PreLoginReply(new TdsReader(payload), w);
                        await this.SendAsync(w);
                        if (encryption != EncryptNotSupported)
                        {
                            this.stream = await Tls.AcceptAsync(this.network);
                            this.loginOnly = encryption == EncryptOff;
                            Engine.Log(this.loginOnly ? "TLS for the login" : "TLS for the session");
                        }
                        continue;
                    case Login7:
                        if (!this.Login(new TdsReader(payload), w))
                        {
                            await this.SendAsync(w);
                            return;
                        }
                        break;
                    case Batch: this.SqlBatch(new TdsReader(payload), w); break;
                    case Rpc: this.RpcRequest(new TdsReader(payload), w); break;
                    case BulkLoad: this.BulkLoadRequest(new TdsReader(payload), w); break;
                    case Transaction: this.TransactionRequest(new TdsReader(payload), w); break;
                    case Attention: w.Done(0xFD, TdsWriter.DoneAttn, 0); break;
                    default: throw new InvalidDataException($"TDS message type 0x{type:X2} is not supported");
                }
                await this.SendAsync(w);
            }
        }
        finally
        {
            this.db?.Dispose();
        }
    }

    /// <summary>
    /// Answers the client's PRELOGIN and gives the encryption agreed on: ENCRYPT_OFF (only the login is encrypted) for a
    /// client that has it off, ENCRYPT_ON (the whole session) for one that wants or requires it, ENCRYPT_NOT_SUP (none)
    /// for one that does not support it.
    /// </summary>
    private byte PreLoginReply(TdsReader r, TdsWriter w)
    {
        byte client = EncryptOff;
        while (!r.AtEnd && r.Peek() != 0xFF)
        {
            byte token = r.Byte();
            int at = (r.Byte() << 8) | r.Byte(), size = (r.Byte() << 8) | r.Byte();
            if (token == 0x01 && size > 0)
            {
                int next = r.Pos;
                r.Pos = at;
                client = r.Byte();
                r.Pos = next;
            }
        }
        byte encryption = (client & 0x3F) switch { EncryptOff => EncryptOff, EncryptNotSupported => EncryptNotSupported, _ => EncryptOn };

        // options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
        (byte Token, byte[] Data)[] options =
        {
            (0x00, new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }),
            (0x01, new byte[] { encryption }),
            (0x02, new byte[] { 0 }),
            (0x03, Array.Empty<byte>()),
            (0x04, new byte[] { 0 }),
        };
        int offset = options.Length * 5 + 1;
        foreach ((byte token, byte[] data) in options)
        {
            w.Byte(token);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte((byte)(data.Length >> 8)); w.Byte((byte)data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach ((_, byte[] data) in options) w.Bytes(data);
        return encryption;
    }

    private bool Login(TdsReader r, TdsWriter w)
    {
        r.Pos = 8;
        int requestedPacketSize = r.Int();
        string Field(int at)
        {
            r.Pos = at;
            int offset = r.UShort(), length = r.UShort();
            r.Pos = offset;
            return r.Chars(length);
        }
        string user = Field(40);
        string database = Field(68);
        if (string.IsNullOrEmpty(database)) database = "master";
        this.packetSize = Math.Clamp(requestedPacketSize, 512, 32767);
        try
        {
            this.db = this.engine.Open(database, user);
        }
        catch (Exception ex)
        {
            Engine.Log($"login to {database} failed: {ex.Message}");
            w.Message(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            w.Done(0xFD, TdsWriter.DoneError, 0, 0);
            return false;
        }
        w.EnvChange(1, this.db.Name, "master");
        w.Message(5701, 2, 0, $"Changed database context to '{this.db.Name}'.");
        w.EnvChangeBytes(7, TypeInfo.DefaultCollation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.Message(5703, 1, 0, "Changed language setting to us_english.");
        w.EnvChange(4, this.packetSize.ToString(), "4096");
        w.LengthToken(0xAD, t =>
        {
            t.Byte(1);
            t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            t.BVarChar("Microsoft SQL Server");
            t.Bytes(new byte[] { 16, 0, 0x0F, 0xA0 });
        });
        w.Done(0xFD, 0, 0, 0);
        return true;
    }

    private void SqlBatch(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        string text = r.Chars((r.Length - r.Pos) / 2);
        Engine.Log($"batch: {text}");
        if (this.TryInsertBulk(text, w)) return;
        try
        {
            this.db!.ExecuteBatch(text, new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase), w, inProc: false);
            w.Done(0xFD, 0, 0);
        }
        catch (Exception e)
        {
            WriteError(w, AsSqlError(e), 0xFD);
        }
    }

    private static SqlError AsSqlError(Exception e) => e switch
    {
        SqlError error => error,
        Microsoft.Data.Sqlite.SqliteException sqlite => Db.ToSqlError(sqlite),
        _ => new SqlError(50000, e.Message),
    };

    private static void WriteError(TdsWriter w, SqlError e, byte doneToken)
    {
        Engine.Log($"error {e.Number}: {e.Message}");
        w.Message(e.Number, e.State, e.Severity, e.Message, e.Procedure);
        w.Done(doneToken, TdsWriter.DoneError, 0);
    }

    private void RpcRequest(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        while (!r.AtEnd)
        {
            ushort nameLength = r.UShort();
            string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
            r.UShort(); // option flags
            var parameters = new List<Variable>();
            while (!r.AtEnd && r.Peek() is not (0x80 or 0xFF or 0xFE))
            {
                string paramName = r.BVarChar();
                byte status = r.Byte();
                TypeInfo type = TypeInfo.Read(r);
                object? value = type.ReadValue(r);
                parameters.Add(new Variable(paramName, ResponseType(type), value) { Output = (status & 1) != 0, Ordinal = parameters.Count });
            }
            Engine.Log($"rpc {name}({string.Join(", ", parameters.Select(p => $"{p.Name}={p.Value}"))})");
            this.ExecuteRpc(name, parameters, w);
            if (!r.AtEnd) r.Byte(); // batch separator
        }
    }

    private void ExecuteRpc(string name, List<Variable> parameters, TdsWriter w)
    {
        try
        {
            int status;
            TypeInfo?[] wireTypes = parameters.Select(p => p.Type).ToArray();
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                foreach (Variable p in parameters.Skip(2))
                {
                    variables[p.Name] = p;
                }
                if (parameters.Count > 1) Db.DeclareTypes(Convert.ToString(parameters[1].Value) ?? "", variables);
                status = this.db!.ExecuteBatch(Convert.ToString(parameters[0].Value) ?? "", variables, w, inProc: true);
            }
            else
            {
                status = this.db!.ExecuteProcedure(name, parameters, w);
            }
            w.ReturnStatus(status);
            foreach (Variable p in parameters.Where(p => p.Output))
            {
                w.ReturnValue(p.Ordinal, p.Name, wireTypes[p.Ordinal]!, p.Value);
            }
            w.Done(0xFE, 0, 0, 0xE0);
        }
        catch (Exception e)
        {
            WriteError(w, AsSqlError(e), 0xFE);
        }
    }

    /// <summary>The type a RETURNVALUE can carry for a parameter the client sent as this type.</summary>
    private static TypeInfo ResponseType(TypeInfo t) => t.Type switch
    {
        0x30 => TypeInfo.Int(1), 0x34 => TypeInfo.Int(2), 0x38 => TypeInfo.Int(4), 0x7F => TypeInfo.Int(8), 0x32 => TypeInfo.Bit(),
        0x3B or 0x3E => TypeInfo.Float(), 0x3A or 0x3D => TypeInfo.DateTime(), 0x3C or 0x7A => TypeInfo.Decimal(19, 4),
        TypeInfo.DateTimeOffsetN => TypeInfo.DateTime2(),
        TypeInfo.VarChar or TypeInfo.Char => TypeInfo.NVarCharOf(t.MaxLen == 0xFFFF ? -1 : t.MaxLen),
        TypeInfo.NText or TypeInfo.Text or TypeInfo.Xml => TypeInfo.NVarCharOf(-1),
        TypeInfo.Image => TypeInfo.VarBinaryOf(-1),
        0x1F => TypeInfo.Int(4),
        _ => t,
    };

    /// <summary>"insert bulk [table] (cols) with (...)" announces a bulk load: answer DONE and remember the target.</summary>
    private bool TryInsertBulk(string text, TdsWriter w)
    {
        var match = System.Text.RegularExpressions.Regex.Match(text, @"^\s*insert\s+bulk\s+(.+?)\s*\(", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        if (!match.Success) return false;
        this.bulk = new BulkTarget(match.Groups[1].Value);
        w.Done(0xFD, 0, 0);
        return true;
    }

    private void BulkLoadRequest(TdsReader r, TdsWriter w)
    {
        var columns = new List<(string Name, TypeInfo Type)>();
        var rows = new List<object?[]>();
        while (!r.AtEnd)
        {
            byte token = r.Byte();
            if (token == 0x81)
            {
                int count = r.UShort();
                for (int i = 0; i < count; i++)
                {
                    r.Int(); r.UShort();
                    TypeInfo type = TypeInfo.Read(r);
                    if (type.Type is TypeInfo.NText or TypeInfo.Text or TypeInfo.Image)
                    {
                        int parts = r.Byte();
                        for (int p = 0; p < parts; p++) r.UsVarChar();
                    }
                    columns.Add((r.BVarChar(), type));
                }
            }
            else if (token == 0xD1)
            {
                rows.Add(columns.Select(c => c.Type.ReadValue(r)).ToArray());
            }
            else
            {
                break; // DONE
            }
        }
        try
        {
            if (this.bulk == null) throw new SqlError(4804, "Bulk load data was sent without an INSERT BULK statement.");
            int count = this.db!.BulkInsert(this.bulk.Table, columns.Select(c => c.Name).ToList(), rows);
            Engine.Log($"bulk load into {this.bulk.Table}: {count} rows");
            w.Done(0xFD, TdsWriter.DoneCount, count);
        }
        catch (Exception e)
        {
            WriteError(w, AsSqlError(e), 0xFD);
        }
        this.bulk = null;
    }

    private void TransactionRequest(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        ushort request = r.UShort();
        byte[] descriptor = BitConverter.GetBytes((long)this.spid);
        try
        {
            switch (request)
            {
                case 5: // begin
                    this.db!.Begin();
                    w.EnvChangeBytes(8, descriptor, Array.Empty<byte>());
                    break;
                case 7: // commit
                    this.db!.Commit();
                    w.EnvChangeBytes(9, Array.Empty<byte>(), descriptor);
                    break;
                case 8: // rollback
                    this.db!.Rollback();
                    w.EnvChangeBytes(10, Array.Empty<byte>(), descriptor);
                    break;
                default:
                    throw new SqlError(8509, "The transaction request is not supported by the SQL Server stand-in.");
            }
            w.Done(0xFD, 0, 0);
        }
        catch (Exception e)
        {
            WriteError(w, AsSqlError(e), 0xFD);
        }
    }

    private async Task<(byte, byte, byte[])?> ReadMessageAsync()
    {
        var payload = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            if (!await this.ReadExactAsync(header)) return null;
            int length = (header[2] << 8) | header[3];
            byte[] body = new byte[length - 8];
            if (!await this.ReadExactAsync(body)) return null;
            payload.Write(body);
            if (this.loginOnly)
            {
                // only the login's first packet comes encrypted; the client goes on in plain TDS
                this.loginOnly = false;
                this.stream = this.network;
            }
            if ((header[1] & 0x01) != 0) return (header[0], header[1], payload.ToArray());
        }
    }

    private async Task<bool> ReadExactAsync(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await this.stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private async Task SendAsync(TdsWriter w)
    {
        byte[] data = w.Buffer.ToArray();
        int chunk = this.packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += chunk)
        {
            int n = Math.Min(chunk, data.Length - offset);
            byte[] packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = offset + n >= data.Length ? (byte)1 : (byte)0;
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[4] = (byte)(this.spid >> 8);
            packet[5] = (byte)this.spid;
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, n);
            await this.stream.WriteAsync(packet);
            if (data.Length == 0) break;
        }
        await this.stream.FlushAsync();
    }

    private sealed record BulkTarget(string Table);
}
