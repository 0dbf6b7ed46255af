// Stand-in for the SQL Server that holds NiceLabel's ScanData table: listens on loopback, speaks TDS 7.4
// as far as Microsoft.Data.SqlClient needs (PRELOGIN with the TLS handshake inside it, LOGIN7, SQL batches and
// sp_executesql calls with NVARCHAR and INT parameters) and runs the statements on a SQLite file.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class TdsServer
{
    private const byte Login7 = 0x10;
    private const byte SqlBatch = 0x01;
    private const byte Rpc = 0x03;
    private const ushort ExecuteSqlProcId = 10;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly string _connectionString;
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate = CreateCertificate();

    public TdsServer(string databasePath, int port)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        using SqliteConnection db = new(_connectionString);
        db.Open();
        using SqliteCommand command = db.CreateCommand();
        // NiceLabel's table; Printed: 0 queued, 1 printed, 2 failed
        command.CommandText = "CREATE TABLE IF NOT EXISTS ScanData (Id INTEGER PRIMARY KEY AUTOINCREMENT, PoNumber TEXT NOT NULL, UniqueNumber TEXT NOT NULL, IndexNumber TEXT NOT NULL, Printed INTEGER NOT NULL DEFAULT 0)";
        command.ExecuteNonQuery();
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => _listener.Stop();

    private static X509Certificate2 CreateCertificate()
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (TdsPacket.ReadMessage(stream) is not { Type: TdsPacket.PreLogin } preLogin) return;
                bool encrypt = ClientEncryption(preLogin.Payload) is not (0 or 2);
                TdsPacket.WriteMessage(stream, TdsPacket.Reply, PreLoginReply(encrypt));
                if (encrypt)
                {
                    TdsHandshakeStream handshake = new(stream);
                    SslStream ssl = new(handshake);
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    handshake.HandshakeDone = true;
                    stream = ssl;
                }

                using SqliteConnection db = new(_connectionString);
                db.Open();
                while (TdsPacket.ReadMessage(stream) is { } message)
                {
                    byte[] reply;
                    try
                    {
                        reply = message.Type switch
                        {
                            Login7 => LoginReply(message.Payload),
                            SqlBatch => Execute(db, Encoding.Unicode.GetString(message.Payload.AsSpan(BinaryPrimitives.ReadInt32LittleEndian(message.Payload))), [], false),
                            Rpc => ExecuteRpc(db, message.Payload),
                            _ => new Tokens().Done(0xFD, 0, 0, 0).ToArray(),
                        };
                    }
                    catch (Exception ex) when (ex is SqliteException or NotSupportedException)
                    {
                        reply = new Tokens().Error(ex.Message).Done(0xFD, 0x02, 0, 0).ToArray();
                    }
                    TdsPacket.WriteMessage(stream, TdsPacket.Reply, reply);
                }
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or EndOfStreamException)
            {
                // the client went away
            }
        }
    }

    private static byte ClientEncryption(byte[] preLogin)
    {
        for (int i = 0; preLogin[i] != 0xFF; i += 5)
        {
            if (preLogin[i] == 0x01) return preLogin[BinaryPrimitives.ReadUInt16BigEndian(preLogin.AsSpan(i + 1))];
        }
        return 2;
    }

    private static byte[] PreLoginReply(bool encrypt)
    {
        // options: VERSION, ENCRYPTION (1 on, 2 not supported), INSTOPT, MARS
        (byte Token, byte[] Data)[] options = [(0x00, [16, 0, 0x07, 0xD0, 0, 0]), (0x01, [(byte)(encrypt ? 1 : 2)]), (0x02, [0]), (0x04, [0])];
        MemoryStream reply = new();
        int offset = options.Length * 5 + 1;
        foreach ((byte token, byte[] data) in options)
        {
            reply.Write([token, (byte)(offset >> 8), (byte)offset, 0, (byte)data.Length]);
            offset += data.Length;
        }
        reply.WriteByte(0xFF);
        foreach ((_, byte[] data) in options) reply.Write(data);
        return reply.ToArray();
    }

    /// <summary>
    /// Any login is accepted. The user name and password are not read, and the database named in
    /// LOGIN7 is not checked. SQL Server, by contrast, rejects unknown logins and databases.
    /// </summary>
    private static byte[] LoginReply(byte[] login)
    {
        // LOGIN7: offset and length (in characters) of the database name at 68 and 70
        string database = Encoding.Unicode.GetString(login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68)), BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70)) * 2);
        return new Tokens()
            .EnvChange(1, Tokens.BVarchar(database), Tokens.BVarchar("master"))
            .EnvChange(7, [(byte)Collation.Length, .. Collation], [0])
            .EnvChange(4, Tokens.BVarchar("4096"), Tokens.BVarchar("4096"))
            .LoginAck()
            .Done(0xFD, 0, 0, 0)
            .ToArray();
    }

    /// <summary>
    /// Only sp_executesql, called by its procedure id, is served, whereas SQL Server runs any
    /// procedure, by id or by name.
    /// </summary>
    private static byte[] ExecuteRpc(SqliteConnection db, byte[] payload)
    {
        int position = BinaryPrimitives.ReadInt32LittleEndian(payload);
        if (ReadUInt16(payload, ref position) != 0xFFFF || ReadUInt16(payload, ref position) != ExecuteSqlProcId)
        {
            throw new NotSupportedException("Only sp_executesql is served");
        }
        position += 2;
        List<(string Name, object? Value)> parameters = new();
        while (position < payload.Length)
        {
            int nameLength = payload[position++] * 2;
            string name = Encoding.Unicode.GetString(payload, position, nameLength);
            position += nameLength + 1;
            parameters.Add((name, ReadValue(payload, ref position)));
        }
        // sp_executesql: the statement, the declaration of the parameters, then their values
        return Execute(db, (string)parameters[0].Value!, parameters.Skip(2), true);
    }

    private static object? ReadValue(byte[] payload, ref int position)
    {
        byte type = payload[position++];
        if (type == 0x26) // INTN
        {
            position++;
            int length = payload[position++];
            long value = length == 0 ? 0 : length switch
            {
                1 => payload[position],
                2 => BinaryPrimitives.ReadInt16LittleEndian(payload.AsSpan(position)),
                4 => BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(position)),
                _ => BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(position)),
            };
            position += length;
            return length == 0 ? null : value;
        }
        // Parameters may only be INTN, NVARCHAR or NCHAR, whereas SQL Server also takes other
        // types.
        if (type != 0xE7 && type != 0xEF) throw new NotSupportedException($"TDS type 0x{type:X2} is not served");

        ushort maxLength = ReadUInt16(payload, ref position);
        position += Collation.Length;
        if (maxLength != 0xFFFF)
        {
            ushort length = ReadUInt16(payload, ref position);
            if (length == 0xFFFF) return null;
            position += length;
            return Encoding.Unicode.GetString(payload, position - length, length);
        }
        // PLP: total length, then chunks up to a zero length
        if (BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(position)) == ulong.MaxValue)
        {
            position += 8;
            return null;
        }
        position += 8;
        StringBuilder text = new();
        for (int chunk; (chunk = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(position))) != 0; position += chunk)
        {
            position += 4;
            text.Append(Encoding.Unicode.GetString(payload, position, chunk));
        }
        position += 4;
        return text.ToString();
    }

    private static ushort ReadUInt16(byte[] payload, ref int position)
    {
        position += 2;
        return BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(position - 2));
    }

    /// <summary>
    /// Statements run as SQLite SQL on the file. T-SQL-only syntax therefore comes back as an error
    /// token, where SQL Server would run it.
    /// </summary>
    private static byte[] Execute(SqliteConnection db, string sql, IEnumerable<(string Name, object? Value)> parameters, bool rpc)
    {
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        Tokens tokens = new();
        int rows = 0;
        if (reader.FieldCount > 0)
        {
            bool[] integer = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).Equals("INTEGER", StringComparison.OrdinalIgnoreCase)).ToArray();
            tokens.ColumnMetadata(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), integer);
            for (; reader.Read(); rows++) tokens.Row(reader, integer);
        }
        else
        {
            rows = reader.RecordsAffected;
        }
        ushort statement = (ushort)(reader.FieldCount > 0 ? 0xC1 : 0); // SELECT, else its count is rows affected
        return (rpc ? tokens.Done(0xFF, 0x11, statement, rows).Done(0xFE, 0, 0, 0) : tokens.Done(0xFD, 0x10, statement, rows)).ToArray();
    }

    /// <summary>The tokens of a reply, little-endian.</summary>
    private sealed class Tokens
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;

        public Tokens() => _writer = new BinaryWriter(_stream, Encoding.Unicode);

        public static byte[] BVarchar(string text) => [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];

        public Tokens EnvChange(byte type, byte[] newValue, byte[] oldValue)
            => WithLength(0xE3, [type, .. newValue, .. oldValue]);

        public Tokens LoginAck()
            => WithLength(0xAD, [0x01, 0x74, 0x00, 0x00, 0x04, .. BVarchar("SqlServerStandIn"), 16, 0, 0, 0]);

        public Tokens Error(string message)
        {
            MemoryStream body = new();
            BinaryWriter writer = new(body);
            // Every error carries number 50000, state 1 and class 16, whereas SQL Server sends the
            // number of the actual error.
            writer.Write(50000);
            writer.Write([(byte)1, (byte)16]);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write(BVarchar("SqlServerStandIn"));
            writer.Write(BVarchar(""));
            writer.Write(1);
            return WithLength(0xAA, body.ToArray());
        }

        public Tokens ColumnMetadata(string[] names, bool[] integer)
        {
            _writer.Write((byte)0x81);
            _writer.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                _writer.Write(0);
                _writer.Write((ushort)0x0001); // nullable
                // Result columns are only INT, for SQLite INTEGER, or NVARCHAR(4000) text. SQL
                // Server instead sends each column's own type.
                if (integer[i]) _writer.Write([(byte)0x26, (byte)4]);
                else _writer.Write([(byte)0xE7, .. BitConverter.GetBytes((ushort)8000), .. Collation]);
                _writer.Write(BVarchar(names[i]));
            }
            return this;
        }

        public void Row(SqliteDataReader reader, bool[] integer)
        {
            _writer.Write((byte)0xD1);
            for (int i = 0; i < integer.Length; i++)
            {
                if (integer[i])
                {
                    if (reader.IsDBNull(i)) _writer.Write((byte)0);
                    else _writer.Write([(byte)4, .. BitConverter.GetBytes(reader.GetInt32(i))]);
                }
                else if (reader.IsDBNull(i))
                {
                    _writer.Write((ushort)0xFFFF);
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(reader.GetValue(i).ToString()!);
                    _writer.Write((ushort)text.Length);
                    _writer.Write(text);
                }
            }
        }

        public Tokens Done(byte token, ushort status, ushort command, long rows)
        {
            _writer.Write(token);
            _writer.Write(status);
            _writer.Write(command);
            _writer.Write(rows);
            return this;
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }

        private Tokens WithLength(byte token, byte[] body)
        {
            _writer.Write(token);
            _writer.Write((ushort)body.Length);
            _writer.Write(body);
            return this;
        }
    }
}
