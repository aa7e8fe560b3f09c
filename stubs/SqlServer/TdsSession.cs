// Part of a small stand-in for Microsoft SQL Server, used only on machines without it: it speaks TDS
// to SqlClient and runs the SQL on SQLite. This file serves one client connection: packets, prelogin,
// login, SQL batches, sp_executesql RPCs, transaction-manager requests and attentions.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
        private const byte ResetConnection = 0x08;
        private static long transactionCounter;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly SqliteConnection db;
        private int packetSize = 4096;
        private uint tdsVersion = 0x74000004;
        private byte[] descriptor = new byte[8];

        public TdsSession(TcpClient client, string connectionString)
        {
            this.client = client;
            stream = client.GetStream();
            db = Program.OpenDatabase(connectionString);
        }

        public void Close()
        {
            client.Close();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    (byte type, byte status, byte[] data) = ReadMessage();
                    if ((status & ResetConnection) != 0)
                    {
                        RollbackOpenTransaction();
                    }
                    var output = new TokenWriter();
                    switch (type)
                    {
                        case PreLogin:
                            Send(PreLoginReply());
                            continue;
                        case Login7:
                            int negotiated = Login(data, output);
                            Send(output.ToArray());
                            packetSize = negotiated;
                            continue;
                        case SqlBatch:
                            var batch = new PayloadReader(data);
                            SkipAllHeaders(batch);
                            BatchRunner.Run(db, batch.Utf16(batch.Remaining / 2), new Dictionary<string, object>(), output, false);
                            output.FinishDone();
                            break;
                        case Rpc:
                            RemoteProcedureCall(new PayloadReader(data), output);
                            break;
                        case TransactionManager:
                            TransactionRequest(new PayloadReader(data), output);
                            break;
                        // Only acknowledged here; requests run to completion before the next
                        // packet is read, so nothing is cancelled, whereas SQL Server stops the
                        // running request.
                        case Attention:
                            output.Done(TokenWriter.DoneToken, TokenWriter.DoneAttention, 0, 0);
                            break;
                        default:
                            output.Error(50000, "Unsupported TDS packet type " + type);
                            output.Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0, 0);
                            break;
                    }
                    Send(output.ToArray());
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SqlServer stand-in: connection failed: " + e);
            }
            finally
            {
                try
                {
                    RollbackOpenTransaction();
                }
                catch (SqliteException)
                {
                }
                db.Dispose();
                client.Close();
            }
        }

        private (byte Type, byte Status, byte[] Data) ReadMessage()
        {
            var data = new MemoryStream();
            var header = new byte[8];
            byte type = 0, status = 0;
            for (bool first = true; ; first = false)
            {
                stream.ReadExactly(header);
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                var body = new byte[Math.Max(0, (header[2] << 8 | header[3]) - 8)];
                stream.ReadExactly(body);
                data.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    return (type, status, data.ToArray());
                }
            }
        }

        // Sends a response, split into packets of the negotiated size.
        private void Send(byte[] payload)
        {
            int chunk = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length >= payload.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[5] = 0x33;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < payload.Length);
            stream.Flush();
        }

        private static byte[] PreLoginReply()
        {
            // Options: VERSION 15.0.2000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT ok, THREADID (empty), MARS off.
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            var reply = new List<byte>();
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                reply.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(values[i].Length >> 8), (byte)values[i].Length });
                offset += values[i].Length;
            }
            reply.Add(0xFF);
            foreach (byte[] value in values)
            {
                reply.AddRange(value);
            }
            return reply.ToArray();
        }

        // Accepts any credentials; returns the negotiated packet size.
        private int Login(byte[] data, TokenWriter output)
        {
            var login = new PayloadReader(data);
            uint requested = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
            tdsVersion = requested >> 24 >= 0x72 && requested >> 24 <= 0x74 ? requested : 0x74000004;
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
            size = size == 0 ? 4096 : Math.Clamp(size, 512, 32767);
            login.Position = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(68));
            string database = login.Utf16(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(70)));
            // The requested database is echoed back without any check, whereas SQL Server fails
            // the login when the database cannot be opened.
            output.EnvChange(1, database.Length > 0 ? database : "master", "master");
            output.EnvChange(7, TokenWriter.Collation, new byte[0]);
            output.EnvChange(2, "us_english", "");
            output.LoginAck(tdsVersion);
            output.EnvChange(4, size.ToString(), "4096");
            output.Done(TokenWriter.DoneToken, 0, 0, 0);
            return size;
        }

        private void SkipAllHeaders(PayloadReader reader)
        {
            if (tdsVersion >= 0x72000000 && reader.Remaining >= 4)
            {
                int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(reader.Data.AsSpan(reader.Position));
                if (total >= 4 && total <= reader.Remaining)
                {
                    reader.Position += total;
                }
            }
        }

        private void RemoteProcedureCall(PayloadReader reader, TokenWriter output)
        {
            bool ok = false;
            try
            {
                SkipAllHeaders(reader);
                int nameLength = reader.UShort();
                string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "") : reader.Utf16(nameLength);
                reader.UShort();
                var values = new List<object>();
                var parameters = new Dictionary<string, object>();
                while (reader.Remaining > 0 && reader.Data[reader.Position] != 0x80 && reader.Data[reader.Position] != 0xFF)
                {
                    string name = reader.Utf16(reader.Byte());
                    reader.Byte();
                    object value = ParameterValue(reader);
                    if (values.Count >= 2)
                    {
                        parameters[name.StartsWith('@') ? name : "@" + name] = value;
                    }
                    values.Add(value);
                }
                // Only sp_executesql runs; SQL Server would run any stored procedure named in the
                // RPC, and other procedure ids sent without a name end up with an empty name here.
                if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || values[0] is not string sql)
                {
                    throw new NotSupportedException("Only sp_executesql is supported, not '" + procedure + "'");
                }
                ok = BatchRunner.Run(db, sql, parameters, output, true);
            }
            catch (Exception e) when (e is NotSupportedException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                output.Error(50000, e.Message);
            }
            output.ReturnStatus(0);
            output.Done(TokenWriter.DoneProcToken, ok ? (ushort)0 : TokenWriter.DoneError, 0, 0);
        }

        // One RPC parameter value: TYPE_INFO followed by the value, as .NET long, double, string, byte[] or DBNull.
        private static object ParameterValue(PayloadReader reader)
        {
            byte type = reader.Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                {
                    reader.Byte();
                    int length = reader.Byte();
                    return length == 0 ? DBNull.Value : FixedValue(type, reader.Bytes(length));
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    reader.Bytes(2);
                    int scale = reader.Byte(), length = reader.Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    byte[] value = reader.Bytes(length);
                    double magnitude = (double)new BigInteger(value.AsSpan(1), isUnsigned: true) / Math.Pow(10, scale);
                    return value[0] == 0 ? -magnitude : magnitude;
                }
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                {
                    int maximum = reader.UShort();
                    if (type != 0xA5 && type != 0xAD)
                    {
                        reader.Bytes(5);
                    }
                    byte[] value = maximum == 0xFFFF ? reader.Plp() : reader.UShortBytes();
                    if (value == null)
                    {
                        return DBNull.Value;
                    }
                    return type switch
                    {
                        0xE7 or 0xEF => Encoding.Unicode.GetString(value),
                        0xA7 or 0xAF => Encoding.Latin1.GetString(value),
                        _ => value,
                    };
                }
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
            }
        }

        private static object FixedValue(byte type, byte[] value)
        {
            switch (type)
            {
                case 0x26:
                    return value.Length switch
                    {
                        1 => (long)value[0],
                        2 => (long)BinaryPrimitives.ReadInt16LittleEndian(value),
                        4 => (long)BinaryPrimitives.ReadInt32LittleEndian(value),
                        _ => BinaryPrimitives.ReadInt64LittleEndian(value),
                    };
                case 0x68:
                    return value[0] != 0 ? 1L : 0L;
                case 0x6D:
                    return value.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(value) : BinaryPrimitives.ReadDoubleLittleEndian(value);
                default:
                    // DATETIME: days since 1900-01-01, then 1/300 seconds since midnight (smalldatetime is not taken).
                    if (value.Length != 8)
                    {
                        throw new NotSupportedException("smalldatetime parameters are not supported");
                    }
                    uint ticks = BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(4));
                    DateTime time = new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(value)).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
                    return time.ToString(time.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff");
            }
        }

        private void TransactionRequest(PayloadReader reader, TokenWriter output)
        {
            try
            {
                SkipAllHeaders(reader);
                int request = reader.UShort();
                if (request == 5)
                {
                    BeginTransaction(output);
                }
                else if (request == 7 || request == 8)
                {
                    reader.Bytes(reader.Byte());
                    bool beginNew = reader.Remaining > 0 && (reader.Byte() & 0x01) != 0;
                    if (InTransaction)
                    {
                        Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                    }
                    output.EnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
                    if (beginNew)
                    {
                        BeginTransaction(output);
                    }
                }
                else
                {
                    // Only begin, commit and rollback are handled; SQL Server also answers
                    // transaction-manager requests for savepoints and distributed transactions.
                    throw new NotSupportedException("Transaction manager request " + request + " is not supported");
                }
                output.Done(TokenWriter.DoneToken, 0, 0, 0);
            }
            catch (Exception e) when (e is SqliteException || e is NotSupportedException)
            {
                output.Error(50000, e.Message);
                output.Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0, 0);
            }
        }

        private void BeginTransaction(TokenWriter output)
        {
            if (!InTransaction)
            {
                Execute("BEGIN IMMEDIATE");
            }
            descriptor = BitConverter.GetBytes(Interlocked.Increment(ref transactionCounter));
            output.EnvChange(8, descriptor, new byte[0]);
        }

        private bool InTransaction => SQLitePCL.raw.sqlite3_get_autocommit(db.Handle) == 0;

        private void RollbackOpenTransaction()
        {
            if (db.State == System.Data.ConnectionState.Open && InTransaction)
            {
                Execute("ROLLBACK");
            }
        }

        private void Execute(string sql)
        {
            using SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    // Reads the little-endian fields of a request payload.
    public sealed class PayloadReader
    {
        public readonly byte[] Data;
        public int Position;

        public PayloadReader(byte[] data)
        {
            Data = data;
        }

        public int Remaining => Data.Length - Position;

        public byte Byte()
        {
            return Data[Position++];
        }

        public int UShort()
        {
            return Byte() | Byte() << 8;
        }

        public byte[] Bytes(int count)
        {
            if (count > Remaining)
            {
                throw new NotSupportedException("Truncated request");
            }
            byte[] value = Data.AsSpan(Position, count).ToArray();
            Position += count;
            return value;
        }

        public string Utf16(int characters)
        {
            return Encoding.Unicode.GetString(Bytes(2 * characters));
        }

        // A USHORT length (0xFFFF for NULL) and that many bytes.
        public byte[] UShortBytes()
        {
            int length = UShort();
            return length == 0xFFFF ? null : Bytes(length);
        }

        // A PLP value: ULONGLONG total length (all ones for NULL), then chunks ending with a zero-length one.
        public byte[] Plp()
        {
            if (BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8)) == ulong.MaxValue)
            {
                return null;
            }
            var value = new MemoryStream();
            for (int length = BinaryPrimitives.ReadInt32LittleEndian(Bytes(4)); length > 0; length = BinaryPrimitives.ReadInt32LittleEndian(Bytes(4)))
            {
                value.Write(Bytes(length));
            }
            return value.ToArray();
        }
    }
}
