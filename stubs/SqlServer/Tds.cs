// Stand-in SQL Server: part of the stand-in for this project's tests and tries, not SQL Server.
// Tds.cs reads and writes the TDS 7.x messages the stand-in needs: packets and messages,
// PRELOGIN, LOGIN7, SQL batch and RPC requests, and the response tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads TDS requests into messages, LOGIN7 fields and RPC parameters, and builds response
    /// tokens that Send cuts into packets of type 4; it covers less of the protocol than SQL
    /// Server, as the comments below note.
    /// </summary>
    public static class PacketType
    {
        public const byte Batch = 1, Rpc = 3, Response = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    }

    /// <summary>One request: the payloads of its packets joined up to the one with the end-of-message bit.</summary>
    public sealed class TdsMessage
    {
        public byte Type;
        public byte[] Data;

        /// <summary>Reads one message; null when the client closed the connection.</summary>
        public static TdsMessage Read(Stream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            byte type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                    return null;
                type = header[0];
                int length = header[2] << 8 | header[3];
                if (length < 8)
                    throw new IOException("bad TDS packet length");
                var payload = new byte[length - 8];
                if (!ReadExactly(stream, payload, payload.Length))
                    return null;
                data.Write(payload, 0, payload.Length);
                // Only the end-of-message bit of the status byte is read, so the reset-connection
                // bits are ignored in this stub, while SQL Server resets the session state when a
                // client sets them.
                if ((header[1] & 1) != 0)
                    return new TdsMessage { Type = type, Data = data.ToArray() };
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }
    }

    /// <summary>Reads little-endian values from a request payload.</summary>
    public sealed class TdsReader
    {
        public readonly byte[] Data;
        public int Position;

        public TdsReader(byte[] data, int position = 0) { Data = data; Position = position; }

        public bool AtEnd { get { return Position >= Data.Length; } }
        public byte Byte() { return Data[Position++]; }
        public ushort UShort() { var v = BitConverter.ToUInt16(Data, Position); Position += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(Data, Position); Position += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(Data, Position); Position += 8; return v; }
        public byte[] Bytes(int count) { var v = new byte[count]; Array.Copy(Data, Position, v, 0, count); Position += count; return v; }
        public string Unicode(int chars) { var v = Encoding.Unicode.GetString(Data, Position, chars * 2); Position += chars * 2; return v; }

        /// <summary>Skips ALL_HEADERS (TDS 7.2 and later put it before a batch or RPC).</summary>
        public void SkipAllHeaders()
        {
            int total = BitConverter.ToInt32(Data, Position);
            if (total >= 4 && Position + total <= Data.Length)
                Position += total;
        }
    }

    public static class TdsRequests
    {
        /// <summary>The fields of LOGIN7 the stand-in uses.</summary>
        public static LoginRequest ParseLogin7(byte[] data, out uint tdsVersion, out int packetSize)
        {
            tdsVersion = BitConverter.ToUInt32(data, 4);
            packetSize = BitConverter.ToInt32(data, 8);
            int clientPid = BitConverter.ToInt32(data, 16);
            byte optionFlags2 = data[25];
            return new LoginRequest
            {
                ClientPid = clientPid,
                HostName = Field(data, 36),
                UserName = Field(data, 40),
                Password = Password(data, 44),
                AppName = Field(data, 48),
                Database = Field(data, 68),
                Integrated = (optionFlags2 & 0x80) != 0 || BitConverter.ToUInt16(data, 80) != 0
            };
        }

        /// <summary>An (offset, length in characters) pair of LOGIN7 and the UCS-2 text it points to.</summary>
        private static string Field(byte[] data, int at)
        {
            int offset = BitConverter.ToUInt16(data, at), length = BitConverter.ToUInt16(data, at + 2);
            return length == 0 ? "" : Encoding.Unicode.GetString(data, offset, length * 2);
        }

        /// <summary>The password is scrambled byte by byte: nibbles swapped, then XOR 0xA5. This undoes it.</summary>
        private static string Password(byte[] data, int at)
        {
            int offset = BitConverter.ToUInt16(data, at), length = BitConverter.ToUInt16(data, at + 2);
            var bytes = new byte[length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = data[offset + i] ^ 0xA5;
                bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// An RPC request: the procedure (name, or "#id" for a well-known id) and its parameters in
        /// order (name without '@', may be ""; value string, int, bool or null).
        /// </summary>
        public static string ParseRpc(byte[] data, bool allHeaders, List<KeyValuePair<string, object>> parameters)
        {
            var r = new TdsReader(data);
            if (allHeaders)
                r.SkipAllHeaders();
            int nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? "#" + r.UShort() : r.Unicode(nameLength);
            r.UShort();   // option flags
            while (!r.AtEnd)
            {
                byte next = r.Data[r.Position];
                // A second RPC in the same request is left unread here, while SQL Server runs each
                // RPC of such a batch in turn.
                if (next == 0x80 || next == 0xFF)   // another RPC follows: not used by the callers
                    break;
                string name = r.Unicode(r.Byte());
                r.Byte();  // status flags
                parameters.Add(new KeyValuePair<string, object>(name.TrimStart('@'), Value(r)));
            }
            return procedure;
        }

        /// <summary>Reads a TYPE_INFO and the value that follows it.</summary>
        private static object Value(TdsReader r)
        {
            byte type = r.Byte();
            switch (type)
            {
                case 0x30: return (int)r.Byte();                 // INT1
                case 0x32: return r.Byte() != 0;                 // BIT
                case 0x34: return (int)(short)r.UShort();        // INT2
                case 0x38: return r.Int();                       // INT4
                case 0x7F: return (int)r.Long();                 // INT8
                case 0x26:                                       // INTN
                case 0x68:                                       // BITN
                    {
                        r.Byte();
                        int length = r.Byte();
                        if (length == 0) return null;
                        var bytes = r.Bytes(length);
                        if (type == 0x68) return bytes[0] != 0;
                        switch (length)
                        {
                            case 1: return (int)bytes[0];
                            case 2: return (int)BitConverter.ToInt16(bytes, 0);
                            case 4: return BitConverter.ToInt32(bytes, 0);
                            default: return (int)BitConverter.ToInt64(bytes, 0);
                        }
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:       // NVARCHAR, NCHAR, VARCHAR, CHAR
                    {
                        bool unicode = type == 0xE7 || type == 0xEF;
                        int maxLength = r.UShort();
                        // The collation is skipped, so VARCHAR and CHAR values are always decoded
                        // as Latin-1 in this stub, whereas SQL Server decodes them with the code
                        // page of the collation sent with them.
                        r.Bytes(5);                                   // collation
                        byte[] bytes;
                        if (maxLength == 0xFFFF)
                            bytes = Plp(r);
                        else
                        {
                            int length = r.UShort();
                            bytes = length == 0xFFFF ? null : r.Bytes(length);
                        }
                        if (bytes == null) return null;
                        return unicode ? Encoding.Unicode.GetString(bytes) : Latin1.GetString(bytes);
                    }
                // Types other than those above get error 8009 in this stub, while SQL Server
                // accepts many more, such as dates, decimals and binary.
                default:
                    throw new SqlServerError(8009, 1, 16, string.Format(
                        "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{0:X2} is unknown to this server.", type));
            }
        }

        private static byte[] Plp(TdsReader r)
        {
            long total = r.Long();
            if (total == -1)
                return null;
            var bytes = new MemoryStream();
            int chunk;
            while ((chunk = r.Int()) != 0)
                bytes.Write(r.Bytes(chunk), 0, chunk);
            return bytes.ToArray();
        }

        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    }

    /// <summary>Builds the tokens of one response and sends them as packets of type 4.</summary>
    public sealed class TdsWriter
    {
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case/kana/width insensitive, sort id 52.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _tokens = new MemoryStream();
        private readonly bool _tds72;     // TDS 7.2 and later: 8-byte row counts, 4-byte user types and line numbers

        public TdsWriter(uint tdsVersion) { _tds72 = tdsVersion >= 0x72000000; }

        public void Byte(int v) { _tokens.WriteByte((byte)v); }
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) { UShort(v); UShort(v >> 16); }
        public void Long(long v) { Int((int)v); Int((int)(v >> 32)); }
        public void Raw(byte[] v) { _tokens.Write(v, 0, v.Length); }
        public void BVarChar(string v) { v = v ?? ""; Byte(v.Length); Raw(Encoding.Unicode.GetBytes(v)); }
        public void UsVarChar(string v) { v = v ?? ""; UShort(v.Length); Raw(Encoding.Unicode.GetBytes(v)); }

        /// <summary>A token with a 2-byte length: the body is written by the action.</summary>
        private void Sized(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter(_tds72 ? 0x72000000u : 0u);
            body(inner);
            var bytes = inner._tokens.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Raw(bytes);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
        }

        public void EnvChangeCollation()
        {
            Sized(0xE3, w => { w.Byte(7); w.Byte(Collation.Length); w.Raw(Collation); w.Byte(0); });
        }

        public void LoginAck(uint tdsVersion)
        {
            Sized(0xAD, w =>
            {
                w.Byte(1);
                // The client's own TDS version is echoed back and the server version is always
                // 11.0.2100 here, whereas SQL Server answers with a TDS version it supports and
                // its real build.
                w.Byte((int)(tdsVersion >> 24)); w.Byte((int)(tdsVersion >> 16)); w.Byte((int)(tdsVersion >> 8)); w.Byte((int)tdsVersion);
                w.BVarChar("Microsoft SQL Server");
                w.Byte(11); w.Byte(0); w.Byte(2100 >> 8); w.Byte(2100 & 0xFF);
            });
        }

        /// <summary>ERROR (class 11 and up) or INFO token.</summary>
        public void Message(int number, int state, int @class, string text)
        {
            Sized(@class > 10 ? (byte)0xAA : (byte)0xAB, w =>
            {
                w.Int(number); w.Byte(state); w.Byte(@class);
                w.UsVarChar(text);
                w.BVarChar(ServerName);
                w.BVarChar("");
                // The procedure name is always empty and the line number always 1 in this stub,
                // whereas SQL Server reports the procedure and line the message came from.
                if (_tds72) w.Int(1); else w.UShort(1);
            });
        }

        public void DoneToken(byte token, int status, int command, long rowCount)
        {
            Byte(token); UShort(status); UShort(command);
            if (_tds72) Long(rowCount); else Int((int)rowCount);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79); Int(value);
        }

        public void ColumnMetadata(List<Column> columns)
        {
            Byte(0x81);
            UShort(columns.Count);
            foreach (var c in columns)
            {
                if (_tds72) Int(0); else UShort(0);   // user type
                // Every column is marked nullable here, whereas SQL Server sets these flags from
                // each column's definition.
                UShort(0x0001);                       // nullable
                switch (c.Type)
                {
                    case ColumnType.Int: Byte(0x26); Byte(4); break;
                    case ColumnType.Bit: Byte(0x68); Byte(1); break;
                    case ColumnType.NVarChar: Byte(0xE7); UShort(c.Size * 2); Raw(Collation); break;
                    case ColumnType.NVarCharMax: Byte(0xE7); UShort(0xFFFF); Raw(Collation); break;
                    case ColumnType.NChar: Byte(0xEF); UShort(c.Size * 2); Raw(Collation); break;
                    case ColumnType.VarChar: Byte(0xA7); UShort(c.Size); Raw(Collation); break;
                    case ColumnType.Char: Byte(0xAF); UShort(c.Size); Raw(Collation); break;
                }
                BVarChar(c.Name);
            }
        }

        public void Row(List<Column> columns, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                object v = values[i];
                switch (c.Type)
                {
                    case ColumnType.Int:
                        if (v == null) Byte(0); else { Byte(4); Int(Convert.ToInt32(v)); }
                        break;
                    case ColumnType.Bit:
                        if (v == null) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(v) ? 1 : 0); }
                        break;
                    case ColumnType.NVarCharMax:
                        if (v == null) Long(-1);
                        else
                        {
                            var bytes = Encoding.Unicode.GetBytes(v.ToString());
                            Long(bytes.Length);
                            if (bytes.Length > 0) { Int(bytes.Length); Raw(bytes); }
                            Int(0);
                        }
                        break;
                    default:
                        if (v == null) UShort(0xFFFF);
                        else
                        {
                            string s = v.ToString();
                            if (c.Type == ColumnType.NChar || c.Type == ColumnType.Char)
                                s = s.PadRight(c.Size);
                            if (s.Length > c.Size)
                                s = s.Substring(0, c.Size);
                            bool unicode = c.Type == ColumnType.NVarChar || c.Type == ColumnType.NChar;
                            var bytes = unicode ? Encoding.Unicode.GetBytes(s) : TdsRequests.Latin1.GetBytes(s);
                            UShort(bytes.Length);
                            Raw(bytes);
                        }
                        break;
                }
            }
        }

        /// <summary>Sends the tokens as packets of at most packetSize bytes and clears them.</summary>
        public void Send(Stream stream, int packetSize, int spid)
        {
            var data = _tokens.ToArray();
            _tokens.SetLength(0);
            int room = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int count = Math.Min(room, data.Length - offset);
                bool last = offset + count >= data.Length;
                var packet = new byte[count + 8];
                packet[0] = PacketType.Response;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((count + 8) >> 8); packet[3] = (byte)(count + 8);
                packet[4] = (byte)(spid >> 8); packet[5] = (byte)spid;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, count);
                stream.Write(packet, 0, packet.Length);
                offset += count;
            } while (offset < data.Length);
            stream.Flush();
        }

        public static string ServerName = Environment.MachineName;
    }
}
