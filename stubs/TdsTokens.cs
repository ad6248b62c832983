// Part of the SQL Server stand-in: writing TDS tokens and reading RPC parameter values (MS-TDS 2.2.7
// and 2.2.5). Only the types this program's statements and reads use are handled.
using System;
using System.IO;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// Builds a tabular result: little-endian values and the tokens the stand-in answers with.
    /// </summary>
    internal sealed class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        internal TokenWriter()
        {
            writer = new BinaryWriter(buffer, Encoding.Unicode);
        }

        internal byte[] ToArray() => buffer.ToArray();

        internal void Byte(byte value) => writer.Write(value);
        internal void Bytes(byte[] value) => writer.Write(value);
        internal void Int32(int value) => writer.Write(value);
        internal void UInt16(ushort value) => writer.Write(value);
        internal void UInt32(uint value) => writer.Write(value);
        internal void UInt64(ulong value) => writer.Write(value);
        internal void Double(double value) => writer.Write(value);

        internal void UInt16BigEndian(ushort value)
        {
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        internal void Unicode(string value) => writer.Write(Encoding.Unicode.GetBytes(value));

        /// <summary>
        /// B_VARCHAR: a length byte in characters, then UCS-2.
        /// </summary>
        internal void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Unicode(value);
        }

        /// <summary>
        /// A token whose body is preceded by its length in two bytes.
        /// </summary>
        internal void Token(byte token, Action<TokenWriter> body)
        {
            TokenWriter inner = new TokenWriter();
            body(inner);
            byte[] bytes = inner.ToArray();
            Byte(token);
            UInt16((ushort)bytes.Length);
            Bytes(bytes);
        }

        internal void EnvChange(byte type, Action<TokenWriter> values)
        {
            Token(0xE3, w => { w.Byte(type); values(w); });
        }

        /// <summary>
        /// DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).
        /// </summary>
        internal void Done(byte token, ushort status, ushort command, long rowCount)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            UInt64((ulong)rowCount);
        }

        /// <summary>
        /// ERROR of class 16, which SqlClient raises as a SqlException with this message.
        /// </summary>
        internal void Error(string message)
        {
            Token(0xAA, w =>
            {
                w.Int32(50000);
                w.Byte(1);
                w.Byte(16);
                w.UInt16((ushort)message.Length);
                w.Unicode(message);
                w.BVarChar(SqlServerStub.InstanceName);
                w.BVarChar("");
                w.Int32(1);
            });
        }
    }

    internal static class TdsValue
    {
        private const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7;
        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, its flags and sort id.
        /// </summary>
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime baseDate = new DateTime(1900, 1, 1);

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: integers and bits as long, datetime as the
        /// text SQLite compares ("yyyy-MM-dd HH:mm:ss.fff"), nvarchar (also max) as string.
        /// </summary>
        internal static object? Read(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case IntN:
                case BitN:
                    reader.ReadByte();
                    return reader.ReadByte() switch
                    {
                        0 => null,
                        1 => (long)reader.ReadByte(),
                        2 => (long)reader.ReadInt16(),
                        4 => (long)reader.ReadInt32(),
                        _ => reader.ReadInt64()
                    };
                case DateTimeN:
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    if (length == 0)
                    {
                        return null;
                    }
                    DateTime value = length == 4
                        ? baseDate.AddDays(reader.ReadUInt16()).AddMinutes(reader.ReadUInt16())
                        : baseDate.AddDays(reader.ReadInt32()).AddTicks((long)Math.Round(reader.ReadUInt32() * (TimeSpan.TicksPerSecond / 300.0)));
                    return value.ToString("yyyy-MM-dd HH:mm:ss.fff");
                case NVarChar:
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength == 0xFFFF)
                    {
                        return ReadPartiallyLengthPrefixed(reader);
                    }
                    ushort size = reader.ReadUInt16();
                    return size == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(size));
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
            }
        }

        /// <summary>
        /// PLP value: total length (all ones for NULL), then chunks, each with its length, up to a
        /// chunk of length 0.
        /// </summary>
        private static string? ReadPartiallyLengthPrefixed(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }

            MemoryStream text = new MemoryStream();
            for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
            {
                text.Write(reader.ReadBytes((int)chunk));
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>
        /// COLMETADATA and ROW tokens. A column is int when all its values are integers of int
        /// range, bigint beyond it, float with a real among them, else nvarchar (max beyond 4000
        /// characters); every column is nullable.
        /// </summary>
        internal static void WriteResultSet(TokenWriter writer, SqlResultSet resultSet)
        {
            int count = resultSet.ColumnNames.Length;
            byte[] types = new byte[count];
            byte[] sizes = new byte[count];
            bool[] max = new bool[count];
            for (int i = 0; i < count; i++)
            {
                types[i] = IntN;
                sizes[i] = 4;
                foreach (object?[] row in resultSet.Rows)
                {
                    object? value = row[i];
                    if (value is long number && (number < int.MinValue || number > int.MaxValue) && types[i] == IntN)
                    {
                        sizes[i] = 8;
                    }
                    else if (value is double && types[i] == IntN)
                    {
                        types[i] = FloatN;
                        sizes[i] = 8;
                    }
                    else if (value != null && !(value is long) && !(value is double))
                    {
                        types[i] = NVarChar;
                        max[i] |= value.ToString()!.Length > 4000;
                    }
                }
            }

            writer.Byte(0x81);
            writer.UInt16((ushort)count);
            for (int i = 0; i < count; i++)
            {
                writer.UInt32(0);
                writer.UInt16(0x0001);
                writer.Byte(types[i]);
                if (types[i] == NVarChar)
                {
                    writer.UInt16(max[i] ? (ushort)0xFFFF : (ushort)8000);
                    writer.Bytes(Collation);
                }
                else
                {
                    writer.Byte(sizes[i]);
                }
                writer.BVarChar(resultSet.ColumnNames[i]);
            }

            foreach (object?[] row in resultSet.Rows)
            {
                writer.Byte(0xD1);
                for (int i = 0; i < count; i++)
                {
                    WriteValue(writer, types[i], sizes[i], max[i], row[i]);
                }
            }
        }

        private static void WriteValue(TokenWriter writer, byte type, byte size, bool max, object? value)
        {
            if (type == NVarChar)
            {
                byte[]? text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                if (max)
                {
                    writer.UInt64(text == null ? ulong.MaxValue : (ulong)text.Length);
                    if (text == null)
                    {
                        return;
                    }
                    if (text.Length > 0)
                    {
                        writer.UInt32((uint)text.Length);
                        writer.Bytes(text);
                    }
                    writer.UInt32(0);
                    return;
                }
                writer.UInt16(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                if (text != null)
                {
                    writer.Bytes(text);
                }
                return;
            }

            if (value == null)
            {
                writer.Byte(0);
                return;
            }

            writer.Byte(size);
            if (type == FloatN)
            {
                writer.Double(Convert.ToDouble(value));
            }
            else if (size == 8)
            {
                writer.UInt64((ulong)(long)value);
            }
            else
            {
                writer.Int32((int)(long)value);
            }
        }
    }
}
