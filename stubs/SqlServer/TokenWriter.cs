// Part of a small stand-in for Microsoft SQL Server, used only on machines without it: it speaks TDS
// to SqlClient and runs the SQL on SQLite. This file builds the TDS tokens of a server response.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Result columns are sent only as bigint, float or nvarchar, so values SQL Server would send
    /// as int, bit, decimal or datetime reach the client in one of these types.
    /// </summary>
    public enum ColumnKind
    {
        BigInt,
        Float,
        NVarChar,
        NVarCharMax,
    }

    public sealed class TokenWriter
    {
        public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;

        // Latin1_General_CI_AS (LCID 0x0409, sort id 52), code page 1252.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string ServerName = "SQLSTANDIN";

        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;
        private long lastDoneStatus = -1;

        public TokenWriter()
        {
            writer = new BinaryWriter(buffer);
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        public void Byte(int value)
        {
            writer.Write((byte)value);
        }

        public void UShort(int value)
        {
            writer.Write((ushort)value);
        }

        public void Int(int value)
        {
            writer.Write(value);
        }

        public void Long(long value)
        {
            writer.Write(value);
        }

        public void Bytes(byte[] value)
        {
            writer.Write(value);
        }

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type);
            Byte(newValue.Length);
            Bytes(newValue);
            Byte(oldValue.Length);
            Bytes(oldValue);
        }

        public void LoginAck(uint tdsVersion)
        {
            const string name = "Microsoft SQL Server";
            Byte(0xAD);
            UShort(1 + 4 + 1 + 2 * name.Length + 4);
            Byte(1);
            Bytes(new[] { (byte)(tdsVersion >> 24), (byte)(tdsVersion >> 16), (byte)(tdsVersion >> 8), (byte)tdsVersion });
            BVarChar(name);
            // The server version is always 15.0.2000, where SQL Server reports its own build.
            Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            lastDoneStatus = buffer.Position;
            UShort(status);
            UShort(command);
            Long(count);
        }

        // Makes the last DONE the final one of the response (or adds one when there is none).
        public void FinishDone()
        {
            if (lastDoneStatus < 0)
            {
                Done(DoneToken, 0, 0, 0);
            }
            buffer.GetBuffer()[lastDoneStatus] &= unchecked((byte)~DoneMore);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        public void Error(int number, string message)
        {
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * ServerName.Length + 1 + 4);
            Int(number);
            Byte(1);
            Byte(16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(ServerName);
            BVarChar("");
            Int(1);
        }

        public void ResultSet(string[] names, ColumnKind[] kinds, List<object[]> rows)
        {
            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0);
                UShort(0x0001);
                switch (kinds[i])
                {
                    case ColumnKind.BigInt:
                        Byte(0x26);
                        Byte(8);
                        break;
                    case ColumnKind.Float:
                        Byte(0x6D);
                        Byte(8);
                        break;
                    default:
                        Byte(0xE7);
                        UShort(kinds[i] == ColumnKind.NVarChar ? 8000 : 0xFFFF);
                        Bytes(Collation);
                        break;
                }
                BVarChar(names[i].Length > 128 ? names[i].Substring(0, 128) : names[i]);
            }
            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(kinds[i], row[i]);
                }
            }
        }

        private void Value(ColumnKind kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (kind)
            {
                case ColumnKind.BigInt:
                    Byte(isNull ? 0 : 8);
                    if (!isNull)
                    {
                        Long(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                    break;
                case ColumnKind.Float:
                    Byte(isNull ? 0 : 8);
                    if (!isNull)
                    {
                        writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                    break;
                case ColumnKind.NVarChar:
                    if (isNull)
                    {
                        UShort(0xFFFF);
                        break;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Text(value));
                    UShort(text.Length);
                    Bytes(text);
                    break;
                default:
                    if (isNull)
                    {
                        Long(-1);
                        break;
                    }
                    byte[] plp = Encoding.Unicode.GetBytes(Text(value));
                    Long(plp.Length);
                    if (plp.Length > 0)
                    {
                        Int(plp.Length);
                        Bytes(plp);
                    }
                    Int(0);
                    break;
            }
        }

        public static string Text(object value)
        {
            return value switch
            {
                string text => text,
                double number => number.ToString("R", CultureInfo.InvariantCulture),
                byte[] bytes => "0x" + Convert.ToHexString(bytes),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };
        }
    }
}
