// Part of the stand-in SQL Server (see Program.cs): the TDS column and parameter types that
// MsSqlData's calls send and that results need, read from and written to the wire.
using System;
using System.IO;
using System.Text;

namespace TdsServer
{
    sealed class TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimeN = 0x6F,
            BigVarChar = 0xA7, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF, BigVarBinary = 0xA5, BigBinary = 0xAD;

        /// <summary>SQL_Latin1_General_CP1_CI_AS, code page 1252.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        const ushort Max = 0xFFFF;

        public byte Type;
        public int Length;
        public byte Precision, Scale;
        public byte[] TypeCollation;

        bool IsChar { get { return Type == BigVarChar || Type == BigChar || Type == NVarChar || Type == NChar; } }
        bool IsVariable { get { return IsChar || Type == BigVarBinary || Type == BigBinary; } }
        bool IsUnicode { get { return Type == NVarChar || Type == NChar; } }

        /// <summary>The type a result column of this .NET type is sent as.</summary>
        public static TdsType For(Type type)
        {
            if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint)) return new TdsType { Type = IntN, Length = 8 };
            if (type == typeof(int) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte))
                return new TdsType { Type = IntN, Length = 4 };
            if (type == typeof(bool)) return new TdsType { Type = BitN, Length = 1 };
            if (type == typeof(double) || type == typeof(float)) return new TdsType { Type = FltN, Length = 8 };
            // Every decimal result column is described as decimal(38,10), not with the column's
            // own precision and scale as SQL Server would report.
            if (type == typeof(decimal)) return new TdsType { Type = DecimalN, Length = 17, Precision = 38, Scale = 10 };
            if (type == typeof(DateTime)) return new TdsType { Type = DateTimeN, Length = 8 };
            if (type == typeof(byte[])) return new TdsType { Type = BigVarBinary, Length = Max };
            // Every other .NET type, strings included, goes out as nvarchar(max) with the fixed
            // collation.
            return new TdsType { Type = NVarChar, Length = Max, TypeCollation = Collation };
        }

        public static TdsType Read(BinaryReader reader)
        {
            var type = new TdsType { Type = reader.ReadByte() };
            switch (type.Type)
            {
                case IntN: case BitN: case FltN: case DateTimeN:
                    type.Length = reader.ReadByte();
                    break;
                case DecimalN: case NumericN:
                    type.Length = reader.ReadByte();
                    type.Precision = reader.ReadByte();
                    type.Scale = reader.ReadByte();
                    break;
                default:
                    // Only the types listed above can be read. Any other raises
                    // NotSupportedException, which Run reports as an error, where SQL Server
                    // accepts many more types.
                    if (!type.IsVariable) throw new NotSupportedException("TDS type 0x" + type.Type.ToString("X2") + " is not supported");
                    type.Length = reader.ReadUInt16();
                    if (type.IsChar) type.TypeCollation = reader.ReadBytes(5);
                    break;
            }
            return type;
        }

        public void WriteInfo(BinaryWriter writer)
        {
            writer.Write(Type);
            if (IsVariable) writer.Write((ushort)Length);
            else writer.Write((byte)Length);
            if (Type == DecimalN || Type == NumericN) { writer.Write(Precision); writer.Write(Scale); }
            if (IsChar) writer.Write(TypeCollation ?? Collation);
        }

        public object ReadValue(BinaryReader reader)
        {
            if (IsVariable)
            {
                byte[] bytes = Length == Max ? ReadPlp(reader) : ReadShortBytes(reader);
                if (bytes == null) return DBNull.Value;
                if (!IsChar) return bytes;
                return (IsUnicode ? Encoding.Unicode : Ansi).GetString(bytes);
            }
            int length = reader.ReadByte();
            if (length == 0) return DBNull.Value;
            switch (Type)
            {
                case IntN:
                    return length == 1 ? reader.ReadByte() : length == 2 ? reader.ReadInt16() : length == 4 ? reader.ReadInt32() : (object)reader.ReadInt64();
                case BitN:
                    return reader.ReadByte() != 0;
                case FltN:
                    return length == 4 ? reader.ReadSingle() : (object)reader.ReadDouble();
                case DateTimeN:
                    if (length == 4) return Epoch.AddDays(reader.ReadUInt16()).AddMinutes(reader.ReadUInt16());
                    return Epoch.AddDays(reader.ReadInt32()).AddMilliseconds(Math.Round(reader.ReadUInt32() * 10 / 3.0));
                default:
                    bool positive = reader.ReadByte() == 1;
                    int[] parts = new int[4];
                    for (int i = 0; i < (length - 1) / 4; i++) parts[i] = reader.ReadInt32();
                    return new decimal(parts[0], parts[1], parts[2], !positive, Scale);
            }
        }

        static byte[] ReadShortBytes(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == Max ? null : reader.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue) return null;
            var bytes = new MemoryStream();
            for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                bytes.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            return bytes.ToArray();
        }

        public void WriteValue(BinaryWriter writer, object value)
        {
            bool isNull = value == null || value == DBNull.Value;
            if (IsVariable)
            {
                byte[] bytes = isNull ? null : value as byte[] ?? (IsUnicode ? Encoding.Unicode : Ansi).GetBytes(Convert.ToString(value));
                if (Length != Max)
                {
                    writer.Write(bytes == null ? Max : (ushort)bytes.Length);
                    if (bytes != null) writer.Write(bytes);
                    return;
                }
                if (bytes == null) { writer.Write(ulong.MaxValue); return; }
                writer.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { writer.Write((uint)bytes.Length); writer.Write(bytes); }
                writer.Write(0u);
                return;
            }
            if (isNull) { writer.Write((byte)0); return; }
            writer.Write((byte)Length);
            switch (Type)
            {
                case IntN:
                    long number = Convert.ToInt64(value);
                    if (Length == 1) writer.Write((byte)number);
                    else if (Length == 2) writer.Write((short)number);
                    else if (Length == 4) writer.Write((int)number);
                    else writer.Write(number);
                    break;
                case BitN:
                    writer.Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
                    break;
                case FltN:
                    if (Length == 4) writer.Write(Convert.ToSingle(value));
                    else writer.Write(Convert.ToDouble(value));
                    break;
                case DateTimeN:
                    DateTime time = Convert.ToDateTime(value);
                    writer.Write((time.Date - Epoch).Days);
                    writer.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    decimal scaled = Convert.ToDecimal(value);
                    for (int i = 0; i < Scale; i++) scaled *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(scaled)));
                    writer.Write((byte)(scaled < 0 ? 0 : 1));
                    for (int i = 0; i < (Length - 1) / 4; i++) writer.Write(i < 3 ? bits[i] : 0);
                    break;
            }
        }
    }
}
