// Stand-in for SQL Server, which can't be had on these machines: it speaks the part of SQL
// Server's TDS protocol that System.Data.SqlClient uses (pre-login, a Kerberos login without TLS,
// SQL batches, attention) on 127.0.0.1 and runs every batch on the PostgreSQL database named by
// the login, in PostgreSQL's dialect. Result sets, row counts and errors go back as TDS tokens.
// Settings: SQLSERVER_STANDIN_PORT (default 14330) and SQLSERVER_STANDIN_POSTGRES, the Npgsql
// connection string without a database.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

var port = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT") ?? "14330", CultureInfo.InvariantCulture);
var postgres = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_POSTGRES") ?? "Host=127.0.0.1;Port=54329;Username=postgres";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, postgres).RunAsync());
}

internal sealed class TdsSession(TcpClient client, string postgres)
{
    private const byte Reply = 4, SqlBatch = 1, Attention = 6, Login7 = 16, PreLogin = 18;
    private readonly NetworkStream stream = client.GetStream();
    private readonly SemaphoreSlim writing = new(1, 1);
    private int packetSize = 4096;
    private NpgsqlConnection? connection;
    private Task running = Task.CompletedTask;
    private NpgsqlCommand? command;
    private bool attention;

    public async Task RunAsync()
    {
        using (client)
        {
            try
            {
                while (await ReadMessageAsync() is { } message)
                {
                    switch (message.type)
                    {
                        case PreLogin: await SendAsync(PreLoginReply()); break;
                        case Login7: await SendAsync(await LoginAsync(message.payload)); break;
                        // The batch runs beside the reader, so an attention can cancel it.
                        case SqlBatch: running = RunBatchAsync(BatchText(message.payload)); break;
                        case Attention: await CancelAsync(); break;
                        default: await SendAsync(Error(new Tokens(), 50000, $"TDS message type {message.type} is not supported by this stand-in.")); break;
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                // A client that closes the socket (Mono's does on a command timeout) ends its command.
                command?.Cancel();
                await running.ContinueWith(_ => { });
                connection?.Dispose();
            }
        }
    }

    private async Task<(byte type, byte[] payload)?> ReadMessageAsync()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactlyAsync(header)) return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!await ReadExactlyAsync(body)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    private async Task<bool> ReadExactlyAsync(byte[] buffer)
    {
        try { await stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private async Task SendAsync(byte[] payload)
    {
        await writing.WaitAsync();
        try
        {
            byte packetId = 1;
            int chunk = packetSize - 8, offset = 0;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                await stream.WriteAsync(packet);
                offset += length;
            } while (offset < payload.Length);
        }
        finally { writing.Release(); }
    }

    private static byte[] PreLoginReply()
    {
        // Options: VERSION, ENCRYPTION (0x02: not supported, so no TLS), INSTOPT, THREADID, MARS.
        byte[][] values = [[15, 0, 0x07, 0xD0, 0, 0], [0x02], [0x00], [0, 0, 0, 0], [0x00]];
        var reply = new List<byte>();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            reply.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length]);
            offset += values[i].Length;
        }
        reply.Add(0xFF);
        foreach (var value in values) reply.AddRange(value);
        return reply.ToArray();
    }

    private async Task<byte[]> LoginAsync(byte[] login)
    {
        // The login's Kerberos ticket (SSPI) came from the realm that the start script made for
        // this stand-in; no password is checked.
        packetSize = Math.Clamp(BitConverter.ToInt32(login, 8), 512, 32767);
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        var tokens = new Tokens();
        try
        {
            // Unpooled: the test command drops and reloads the sample database under a running stand-in.
            connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(postgres) { Database = database, Pooling = false }.ConnectionString);
            await connection.OpenAsync();
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException)
        {
            return Error(tokens, 4060, $"Cannot open database \"{database}\" requested by the login. {ex.Message}");
        }
        tokens.EnvChange(1, Utf16(database), Utf16(""));
        tokens.EnvChange(7, [5, 0x09, 0x04, 0xD0, 0x00, 0x34], [0]); // SQL_Latin1_General_CP1_CI_AS
        tokens.EnvChange(2, Utf16("us_english"), Utf16(""));
        tokens.EnvChange(4, Utf16(packetSize.ToString(CultureInfo.InvariantCulture)), Utf16("4096"));
        var ack = new Tokens();
        ack.Byte(1).Bytes([0x74, 0x00, 0x00, 0x04]).Bytes(Utf16("Microsoft SQL Server")).Bytes([15, 0, 0x07, 0xD0]);
        tokens.Byte(0xAD).UShort(ack.Length).Bytes(ack.ToArray());
        return tokens.Done(0, 0, null).ToArray();
    }

    private static string BatchText(byte[] payload)
    {
        int headers = BitConverter.ToInt32(payload, 0);
        return Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
    }

    private async Task RunBatchAsync(string sql)
    {
        var tokens = new Tokens();
        try
        {
            command = new NpgsqlCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync();
            do
            {
                if (reader.FieldCount == 0) continue;
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => Column.Of(reader.GetFieldType(i))).ToArray();
                tokens.Byte(0x81).UShort(types.Length);
                for (int i = 0; i < types.Length; i++)
                    types[i].WriteMetadata(tokens.UInt(0).UShort(0x0009)).Bytes(Utf16(reader.GetName(i)));
                long rows = 0;
                while (await reader.ReadAsync())
                {
                    tokens.Byte(0xD1);
                    for (int i = 0; i < types.Length; i++)
                        types[i].WriteValue(tokens, reader.IsDBNull(i) ? null : reader.GetValue(i));
                    rows++;
                }
                tokens.Done(0x01 | 0x10, 0xC1, rows);
            } while (await reader.NextResultAsync());
            // Rows changed by INSERT, UPDATE or DELETE count as one statement that isn't a SELECT,
            // so the client adds them to RecordsAffected.
            tokens.Done(reader.RecordsAffected >= 0 ? 0x10 : 0, 0xC5, Math.Max(0, reader.RecordsAffected));
        }
        catch (PostgresException ex) when (!Volatile.Read(ref attention))
        {
            Error(tokens, Number(ex.SqlState), ex.MessageText);
        }
        catch (Exception) when (Volatile.Read(ref attention))
        {
            // Cancelled: the attention's own reply ends the request.
            return;
        }
        if (!Volatile.Read(ref attention))
            await SendAsync(tokens.ToArray());
    }

    private async Task CancelAsync()
    {
        Volatile.Write(ref attention, true);
        command?.Cancel();
        await running.ContinueWith(_ => { });
        Volatile.Write(ref attention, false);
        await SendAsync(new Tokens().Done(0x20, 0, null).ToArray());
    }

    /// <summary>
    /// SQL Server's numbers for the PostgreSQL errors it has an equivalent of; 50000 otherwise.
    /// </summary>
    private static int Number(string sqlState) => sqlState switch
    {
        "42P01" => 208,   // invalid object name
        "42703" => 207,   // invalid column name
        "42601" => 102,   // incorrect syntax
        "22012" => 8134,  // divide by zero
        "23505" => 2627,  // unique key violation
        "57014" => 3617,  // cancelled
        _ => 50000,
    };

    /// <summary>
    /// An ERROR token (class 16) and the DONE that ends the request with it.
    /// </summary>
    private static byte[] Error(Tokens tokens, int number, string message)
    {
        var error = new Tokens().UInt((uint)number).Byte(1).Byte(16).UShort(message.Length).Bytes(Encoding.Unicode.GetBytes(message))
            .Bytes(Utf16("SQLSERVER-STANDIN")).Bytes(Utf16("")).UInt(1);
        tokens.Byte(0xAA).UShort(error.Length).Bytes(error.ToArray());
        return tokens.Done(0x02, 0, null).ToArray();
    }

    /// <summary>
    /// A B_VARCHAR: a length in characters, then UTF-16.
    /// </summary>
    internal static byte[] Utf16(string value) => [(byte)value.Length, .. Encoding.Unicode.GetBytes(value)];
}

internal sealed class Tokens
{
    private readonly MemoryStream buffer = new();
    public int Length => (int)buffer.Length;
    public Tokens Byte(byte value) { buffer.WriteByte(value); return this; }
    public Tokens Bytes(byte[] value) { buffer.Write(value); return this; }
    public Tokens UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
    public Tokens UInt(uint value) => Bytes(BitConverter.GetBytes(value));
    public byte[] ToArray() => buffer.ToArray();

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        => Byte(0xE3).UShort(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);

    /// <summary>
    /// DONE: status (0x01 more, 0x02 error, 0x10 count, 0x20 attention), command, row count.
    /// </summary>
    public Tokens Done(int status, int command, long? rows)
        => Byte(0xFD).UShort(status).UShort(command).Bytes(BitConverter.GetBytes(rows ?? 0L));
}

/// <summary>
/// How a PostgreSQL column travels: integers as INTN, boolean as BITN, floating point as FLTN,
/// "char" as tinyint, everything else as nvarchar(max) text.
/// </summary>
internal sealed record Column(byte Type, int Size)
{
    public static Column Of(Type type) =>
        type == typeof(short) ? new(0x26, 2)
        : type == typeof(int) ? new(0x26, 4)
        : type == typeof(long) ? new(0x26, 8)
        : type == typeof(char) || type == typeof(byte) ? new(0x26, 1)
        : type == typeof(bool) ? new(0x68, 1)
        : type == typeof(double) || type == typeof(float) ? new(0x6D, 8)
        : new(0xE7, 0xFFFF);

    public Tokens WriteMetadata(Tokens tokens)
        => Type == 0xE7 ? tokens.Byte(Type).UShort(Size).Bytes([0x09, 0x04, 0xD0, 0x00, 0x34]) : tokens.Byte(Type).Byte((byte)Size);

    public void WriteValue(Tokens tokens, object? value)
    {
        if (Type != 0xE7)
        {
            if (value is null) { tokens.Byte(0); return; }
            tokens.Byte((byte)Size);
            tokens.Bytes(Size switch
            {
                1 when Type == 0x68 => [(byte)((bool)value ? 1 : 0)],
                1 => [Convert.ToByte(value is char c ? (int)c : value, CultureInfo.InvariantCulture)],
                2 => BitConverter.GetBytes(Convert.ToInt16(value, CultureInfo.InvariantCulture)),
                4 => BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture)),
                _ => Type == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)) : BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            });
            return;
        }
        // nvarchar(max) values are PLP: total length, one chunk, then a zero terminator.
        if (value is null) { tokens.Bytes(BitConverter.GetBytes(ulong.MaxValue)); return; }
        var text = Encoding.Unicode.GetBytes(Text(value));
        tokens.Bytes(BitConverter.GetBytes((ulong)text.Length));
        if (text.Length > 0) tokens.UInt((uint)text.Length).Bytes(text);
        tokens.UInt(0);
    }

    private static string Text(object value) => value switch
    {
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        Array array => "{" + string.Join(",", array.Cast<object?>().Select(item => item is null ? "NULL" : Text(item))) + "}",
        _ => value.ToString() ?? string.Empty,
    };
}
