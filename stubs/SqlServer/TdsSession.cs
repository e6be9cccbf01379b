// Part of the SQL Server stand-in (see Program.cs): one client connection, from prelogin to close.
using System.Buffers.Binary;
using System.Data;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

sealed class TdsSession
{
    // Packet types (MS-TDS 2.2.3.1.1).
    const byte SqlBatchPacket = 1, RpcPacket = 3, ReplyPacket = 4, AttentionPacket = 6,
        TransactionManagerPacket = 14, Login7Packet = 16, PreloginPacket = 18;

    // Packet status bits.
    const byte EndOfMessage = 0x01, ResetConnection = 0x08, ResetConnectionSkipTransaction = 0x10;

    // Tokens (MS-TDS 2.2.7).
    const byte ColMetadataToken = 0x81, ErrorToken = 0xAA, LoginAckToken = 0xAD, RowToken = 0xD1,
        EnvChangeToken = 0xE3, ReturnStatusToken = 0x79, DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;

    // DONE status bits and current commands.
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    const ushort SelectCommand = 0xC1, ModifyCommand = 0xC3;

    // Data types used on the wire.
    const byte IntNType = 0x26, BitNType = 0x68, FloatNType = 0x6D, NTextType = 0x63, BigVarBinaryType = 0xA5,
        BigVarCharType = 0xA7, BigBinaryType = 0xAD, BigCharType = 0xAF, NVarCharType = 0xE7, NCharType = 0xEF;

    const int PacketSize = 4096;
    const ushort ExecuteSqlProcedureId = 10;

    // Latin1_General_CI_AS, the collation that strings are described with.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static int _lastSessionId = 50;
    static long _lastTransactionId;

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly string _dataDirectory;
    readonly ushort _sessionId;
    SqliteConnection _database;
    long _transactionId;

    public TdsSession(TcpClient client, string dataDirectory)
    {
        _client = client;
        _stream = client.GetStream();
        _dataDirectory = dataDirectory;
        _sessionId = (ushort)Interlocked.Increment(ref _lastSessionId);
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] payload))
            {
                // When the reset flag comes without the keep-transaction bit, this stub only rolls
                // back an open transaction, whereas SQL Server also resets the rest of the
                // session's state; when that bit is set, nothing is reset here at all.
                if ((status & ResetConnection) != 0 && (status & ResetConnectionSkipTransaction) == 0)
                {
                    // A pooled connection is reused: what its last user left open is rolled back.
                    RollbackTransaction();
                }

                byte[] reply;
                try
                {
                    reply = type switch
                    {
                        PreloginPacket => Prelogin(),
                        Login7Packet => Login(payload),
                        SqlBatchPacket => SqlBatch(payload),
                        RpcPacket => Rpc(payload),
                        TransactionManagerPacket => TransactionManagerRequest(payload),
                        AttentionPacket => Attention(),
                        _ => Error($"Unsupported TDS packet type {type}."),
                    };
                }
                catch (SqliteException exception)
                {
                    // A request this stand-in can't read or run is answered with an error.
                    reply = Error(exception.Message);
                }
                Send(reply);
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException)
        {
        }
        finally
        {
            _database?.Dispose();
            _client.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte status, out byte[] payload)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = status = 0;
        for (bool first = true; ; first = false)
        {
            if (!ReadExactly(header))
            {
                payload = null;
                return false;
            }
            if (first)
            {
                type = header[0];
                status = header[1];
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body))
            {
                payload = null;
                return false;
            }
            message.Write(body);
            if ((header[1] & EndOfMessage) != 0)
            {
                payload = message.ToArray();
                return true;
            }
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int count = _stream.Read(buffer, read, buffer.Length - read);
            if (count == 0)
            {
                return false;
            }
            read += count;
        }
        return true;
    }

    void Send(byte[] message)
    {
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(PacketSize - 8, message.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = ReplyPacket;
            packet[1] = offset + length == message.Length ? EndOfMessage : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), _sessionId);
            packet[6] = packetId++;
            Array.Copy(message, offset, packet, 8, length);
            _stream.Write(packet);
            offset += length;
        }
        while (offset < message.Length);
    }

    // PRELOGIN reply: version, no encryption, no instance, no MARS.
    static byte[] Prelogin()
    {
        return new byte[]
        {
            0x00, 0, 21, 0, 6,
            0x01, 0, 27, 0, 1,
            0x02, 0, 28, 0, 1,
            0x04, 0, 29, 0, 1,
            0xFF,
            15, 0, 0x07, 0xD0, 0, 0,
            0x02, // ENCRYPT_NOT_SUP
            0x00,
            0x00,
        };
    }

    byte[] Login(byte[] login)
    {
        string userName = LoginField(login, 40);
        string attachDbFilename = LoginField(login, 82);
        string fileName = Path.Combine(_dataDirectory, attachDbFilename);
        // Only the user name and the attach file are checked, and the password is never read,
        // whereas SQL Server refuses a login whose password does not match.
        if (userName.Length == 0 || attachDbFilename.Length == 0 || !File.Exists(fileName))
        {
            var refused = new TokenWriter();
            refused.Error(18456, 14, $"Login failed for user '{userName}': cannot attach '{attachDbFilename}'.");
            refused.Done(DoneToken, DoneError, 0, 0);
            return refused.ToArray();
        }

        _database = new SqliteConnection("Data Source=:memory:;Default Timeout=30");
        _database.Open();
        using (SqliteCommand attach = _database.CreateCommand())
        {
            attach.CommandText = "ATTACH DATABASE @fileName AS dbo";
            attach.Parameters.AddWithValue("@fileName", fileName);
            attach.ExecuteNonQuery();
        }

        var reply = new TokenWriter();
        // The database reported is always dbo, whatever file was attached, whereas SQL Server
        // reports the name of the database that the login opened.
        reply.EnvChange(1, Encoding.Unicode.GetBytes("dbo"), Array.Empty<byte>(), wide: true);
        reply.EnvChange(7, Collation, Array.Empty<byte>(), wide: false);
        // The packet size is fixed at 4096 both ways and the size that the client asked for in its
        // login is ignored, whereas SQL Server takes up the requested size within its limits.
        reply.EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), Encoding.Unicode.GetBytes(PacketSize.ToString()), wide: true);

        byte[] programName = Encoding.Unicode.GetBytes("SqlServer stand-in");
        reply.Byte(LoginAckToken);
        reply.UInt16((ushort)(1 + 4 + 1 + programName.Length + 4));
        reply.Byte(1);
        reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        reply.Byte((byte)(programName.Length / 2));
        reply.Bytes(programName);
        reply.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        reply.Done(DoneToken, 0, 0, 0);
        return reply.ToArray();
    }

    static string LoginField(byte[] login, int position)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(position));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(position + 2));
        return Encoding.Unicode.GetString(login, offset, length * 2);
    }

    byte[] SqlBatch(byte[] payload)
    {
        int position = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload); // ALL_HEADERS
        string sql = Encoding.Unicode.GetString(payload, position, payload.Length - position);
        return Execute(sql, Array.Empty<SqliteParameter>(), inProcedure: false);
    }

    byte[] Rpc(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        reader.Skip((int)BinaryPrimitives.ReadUInt32LittleEndian(payload)); // ALL_HEADERS
        ushort nameLength = reader.UInt16();
        bool executeSql = nameLength == 0xFFFF
            ? reader.UInt16() == ExecuteSqlProcedureId
            : string.Equals(reader.Unicode(nameLength), "sp_executesql", StringComparison.OrdinalIgnoreCase);
        reader.UInt16(); // option flags
        if (!executeSql)
        {
            return Error("Only sp_executesql is supported by this stand-in.");
        }

        var values = new List<(string Name, object Value)>();
        while (!reader.AtEnd)
        {
            string name = reader.Unicode(reader.Byte());
            // The status flags are skipped, so an output parameter gets no value back, unlike SQL
            // Server, which returns output parameters after the procedure.
            reader.Byte(); // status flags
            values.Add((name, reader.Value()));
        }

        // @stmt, then @params (the declarations), then the parameter values.
        var parameters = values.Skip(2).Select(value => new SqliteParameter(value.Name, value.Value ?? DBNull.Value));
        return Execute((string)values[0].Value, parameters.ToArray(), inProcedure: true);
    }

    byte[] Execute(string sql, SqliteParameter[] parameters, bool inProcedure)
    {
        var reply = new TokenWriter();
        byte statementDone = inProcedure ? DoneInProcToken : DoneToken;
        using SqliteCommand command = _database.CreateCommand();
        // T-SQL lets INSERT go without INTO; SQLite does not.
        command.CommandText = Regex.Replace(sql, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
        command.Parameters.AddRange(parameters);
        using SqliteDataReader dataReader = command.ExecuteReader();
        do
        {
            if (dataReader.FieldCount > 0)
            {
                long rows = WriteResultSet(reply, dataReader);
                reply.Done(statementDone, DoneMore | DoneCount, SelectCommand, rows);
            }
        }
        while (dataReader.NextResult());

        int recordsAffected = dataReader.RecordsAffected;
        if (inProcedure)
        {
            if (recordsAffected >= 0)
            {
                reply.Done(DoneInProcToken, DoneMore | DoneCount, ModifyCommand, recordsAffected);
            }
            reply.Byte(ReturnStatusToken);
            reply.Int32(0);
            reply.Done(DoneProcToken, 0, 0, 0);
        }
        else if (recordsAffected >= 0)
        {
            reply.Done(DoneToken, DoneCount, ModifyCommand, recordsAffected);
        }
        else
        {
            reply.Done(DoneToken, 0, 0, 0);
        }
        return reply.ToArray();
    }

    static long WriteResultSet(TokenWriter reply, SqliteDataReader dataReader)
    {
        bool hasRow = dataReader.Read();
        var types = new byte[dataReader.FieldCount];
        var lengths = new byte[types.Length];
        reply.Byte(ColMetadataToken);
        reply.UInt16((ushort)types.Length);
        for (int column = 0; column < types.Length; column++)
        {
            string declaredType = dataReader.GetDataTypeName(column).ToUpperInvariant();
            // SQL Server describes each column by its own declared type and length; here every
            // column is sent as one of four wire types, so a column declared, for example, as
            // date, decimal or bit is described as nvarchar.
            types[column] = ColumnType(declaredType);
            // An integer column is int, which EntriesResultReader reads with GetInt32, unless it
            // is declared bigint.
            lengths[column] = (byte)(declaredType.Contains("BIGINT") ? 8 : types[column] == IntNType ? 4 : 8);
            reply.UInt32(0); // user type
            // Every column is flagged nullable, whereas SQL Server reports each column's real
            // nullability.
            reply.UInt16(0x0001); // nullable
            reply.Byte(types[column]);
            switch (types[column])
            {
                case IntNType:
                case FloatNType:
                    reply.Byte(lengths[column]);
                    break;
                case NVarCharType:
                    reply.UInt16(8000);
                    reply.Bytes(Collation);
                    break;
                default:
                    reply.UInt16(8000);
                    break;
            }
            string name = dataReader.GetName(column);
            reply.Byte((byte)name.Length);
            reply.Bytes(Encoding.Unicode.GetBytes(name));
        }

        long rows = 0;
        for (; hasRow; hasRow = dataReader.Read(), rows++)
        {
            reply.Byte(RowToken);
            for (int column = 0; column < types.Length; column++)
            {
                bool isNull = dataReader.IsDBNull(column);
                switch (types[column])
                {
                    case IntNType when isNull:
                    case FloatNType when isNull:
                        reply.Byte(0);
                        break;
                    case IntNType when lengths[column] == 4:
                        reply.Byte(4);
                        reply.Int32(dataReader.GetInt32(column));
                        break;
                    case IntNType:
                        reply.Byte(8);
                        reply.Int64(dataReader.GetInt64(column));
                        break;
                    case FloatNType:
                        reply.Byte(8);
                        reply.Bytes(BitConverter.GetBytes(dataReader.GetDouble(column)));
                        break;
                    default:
                        byte[] value = isNull ? null
                            : types[column] == NVarCharType ? Encoding.Unicode.GetBytes(dataReader.GetString(column))
                            : (byte[])dataReader.GetValue(column);
                        // A longer value is refused here, whereas SQL Server sends nvarchar(max)
                        // and varbinary(max) values in chunks.
                        if (value != null && value.Length > 8000)
                        {
                            throw new SqliteException("A value is longer than this stand-in sends (8000 bytes).", 0);
                        }
                        reply.UInt16(value == null ? (ushort)0xFFFF : (ushort)value.Length);
                        reply.Bytes(value ?? Array.Empty<byte>());
                        break;
                }
            }
        }
        return rows;
    }

    // The declared type, or for an expression the type of the first row's value.
    static byte ColumnType(string declaredType)
    {
        if (declaredType.Contains("INT"))
        {
            return IntNType;
        }
        if (declaredType.Contains("CHAR") || declaredType.Contains("TEXT") || declaredType.Contains("CLOB"))
        {
            return NVarCharType;
        }
        if (declaredType.Contains("REAL") || declaredType.Contains("FLOA") || declaredType.Contains("DOUB"))
        {
            return FloatNType;
        }
        if (declaredType.Contains("BLOB") || declaredType.Contains("BINARY"))
        {
            return BigVarBinaryType;
        }
        return NVarCharType;
    }

    byte[] TransactionManagerRequest(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        reader.Skip((int)BinaryPrimitives.ReadUInt32LittleEndian(payload)); // ALL_HEADERS
        ushort request = reader.UInt16();
        var reply = new TokenWriter();
        switch (request)
        {
            // The isolation level and the name in the request are not read, whereas SQL Server
            // applies the requested isolation level to the new transaction.
            case 5: // TM_BEGIN_XACT: isolation level, name
                BeginTransaction(reply);
                break;
            case 7: // TM_COMMIT_XACT: name, flags
            case 8: // TM_ROLLBACK_XACT: name, flags
                reader.Unicode(reader.Byte());
                bool beginNew = !reader.AtEnd && (reader.Byte() & 0x01) != 0;
                if (_transactionId == 0)
                {
                    return Error("There is no transaction to end.");
                }
                Command(request == 7 ? "COMMIT" : "ROLLBACK");
                reply.EnvChange(request == 7 ? (byte)9 : (byte)10, Array.Empty<byte>(), BitConverter.GetBytes(_transactionId), wide: false);
                _transactionId = 0;
                if (beginNew)
                {
                    BeginTransaction(reply);
                }
                break;
            default:
                return Error("Distributed transactions are not supported by this stand-in.");
        }
        reply.Done(DoneToken, 0, 0, 0);
        return reply.ToArray();
    }

    void BeginTransaction(TokenWriter reply)
    {
        Command("BEGIN");
        _transactionId = Interlocked.Increment(ref _lastTransactionId);
        reply.EnvChange(8, BitConverter.GetBytes(_transactionId), Array.Empty<byte>(), wide: false);
    }

    void RollbackTransaction()
    {
        if (_transactionId != 0)
        {
            Command("ROLLBACK");
            _transactionId = 0;
        }
    }

    void Command(string sql)
    {
        using SqliteCommand command = _database.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    // The acknowledgement of an attention: the request it cancels has already been answered.
    static byte[] Attention()
    {
        var reply = new TokenWriter();
        reply.Done(DoneToken, DoneAttention, 0, 0);
        return reply.ToArray();
    }

    /// <summary>
    /// Every error goes out as number 50000 with severity 16, whereas SQL Server sends the number
    /// and severity of the actual error.
    /// </summary>
    static byte[] Error(string message)
    {
        var reply = new TokenWriter();
        reply.Error(50000, 16, message);
        reply.Done(DoneToken, DoneError, 0, 0);
        return reply.ToArray();
    }

    sealed class TokenWriter
    {
        readonly MemoryStream _buffer = new MemoryStream();

        public byte[] ToArray() => _buffer.ToArray();
        public void Byte(byte value) => _buffer.WriteByte(value);
        public void Bytes(byte[] value) => _buffer.Write(value);
        public void UInt16(ushort value) { Span<byte> bytes = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(bytes, value); _buffer.Write(bytes); }
        public void UInt32(uint value) { Span<byte> bytes = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(bytes, value); _buffer.Write(bytes); }
        public void Int32(int value) => UInt32((uint)value);
        public void Int64(long value) { Span<byte> bytes = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(bytes, value); _buffer.Write(bytes); }

        public void Done(byte token, ushort status, ushort command, long rows)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            Int64(rows);
        }

        // A wide value is a B_VARCHAR (a count of characters), any other a B_VARBYTE.
        public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool wide)
        {
            int divisor = wide ? 2 : 1;
            Byte(EnvChangeToken);
            UInt16((ushort)(3 + newValue.Length + oldValue.Length));
            Byte(type);
            Byte((byte)(newValue.Length / divisor));
            Bytes(newValue);
            Byte((byte)(oldValue.Length / divisor));
            Bytes(oldValue);
        }

        public void Error(int number, byte severity, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            Byte(ErrorToken);
            UInt16((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            Int32(number);
            Byte(1); // state
            Byte(severity);
            UInt16((ushort)(text.Length / 2));
            Bytes(text);
            Byte((byte)(server.Length / 2));
            Bytes(server);
            Byte(0); // procedure name
            Int32(1); // line number
        }
    }

    sealed class PayloadReader(byte[] payload)
    {
        int _position;

        public bool AtEnd => _position >= payload.Length;
        public void Skip(int count) => _position += count;
        public byte Byte() => payload[_position++];
        public ushort UInt16() { ushort value = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(_position)); _position += 2; return value; }
        public int Int32() { int value = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(_position)); _position += 4; return value; }
        public long Int64() { long value = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(_position)); _position += 8; return value; }
        public byte[] Take(int count) { byte[] value = payload.AsSpan(_position, count).ToArray(); _position += count; return value; }
        public string Unicode(int characters) => Encoding.Unicode.GetString(Take(characters * 2));

        // A parameter's TYPE_INFO and value (MS-TDS 2.2.5.6), for the types SqlParameter sends here.
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case IntNType:
                {
                    Byte();
                    int length = Byte();
                    return length switch { 0 => null, 1 => (long)Byte(), 2 => (long)(short)UInt16(), 4 => (long)Int32(), _ => Int64() };
                }
                case BitNType:
                    Byte();
                    return Byte() == 0 ? null : (long)Byte();
                case FloatNType:
                {
                    Byte();
                    int length = Byte();
                    return length == 0 ? null : length == 4 ? BitConverter.ToSingle(Take(4)) : BitConverter.ToDouble(Take(8));
                }
                case NVarCharType:
                case NCharType:
                case BigVarCharType:
                case BigCharType:
                case BigVarBinaryType:
                case BigBinaryType:
                {
                    ushort maximumLength = UInt16();
                    bool isText = type != BigVarBinaryType && type != BigBinaryType;
                    if (isText)
                    {
                        Take(5); // collation
                    }
                    byte[] bytes = maximumLength == 0xFFFF ? PartiallyLengthPrefixed() : Prefixed(UInt16(), 0xFFFF);
                    return bytes == null ? null
                        : !isText ? bytes
                        : type is NVarCharType or NCharType ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case NTextType:
                {
                    Int32();
                    Take(5); // collation
                    byte[] bytes = Prefixed(Int32(), -1);
                    return bytes == null ? null : Encoding.Unicode.GetString(bytes);
                }
                default:
                    throw new SqliteException($"The parameter type 0x{type:X2} is not supported by this stand-in.", 0);
            }
        }

        byte[] Prefixed(int length, int nullLength) => length == nullLength ? null : Take(length);

        byte[] PartiallyLengthPrefixed()
        {
            if (Int64() == -1)
            {
                return null;
            }
            var value = new MemoryStream();
            for (int chunk = Int32(); chunk != 0; chunk = Int32())
            {
                value.Write(Take(chunk));
            }
            return value.ToArray();
        }
    }
}
