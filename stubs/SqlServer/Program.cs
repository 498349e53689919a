// Stand-in SQL Server for the tests and the example: it listens on 127.0.0.1 (port from its argument,
// 1433 by default), speaks the part of TDS 7.4 that System.Data.SqlClient sends for DatabaseHelper's jobs
// (PRELOGIN, LOGIN7, SQL batch, RPC, transaction manager requests, MARS over SMP) and hands every
// statement to MariaDB through MySqlConnector, one MariaDB connection per client connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

class Parameter
{
    public string Name;
    public bool Output;
    public byte[] TypeInfo;
    public object Value;
}

class Connection
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);
    readonly NetworkStream net;
    readonly Dictionary<ushort, MemoryStream> messages = new Dictionary<ushort, MemoryStream>();
    readonly Dictionary<ushort, uint> received = new Dictionary<ushort, uint>(), sent = new Dictionary<ushort, uint>();
    bool mars, framed;
    byte packetId;
    MySqlConnection db;
    long transaction;

    public Connection(TcpClient client)
    {
        net = client.GetStream();
    }

    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
        listener.Start();
        Console.WriteLine("listening on " + listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Connection(client).Run()).Start();
        }
    }

    void Run()
    {
        try
        {
            ushort session;
            byte[] preLogin = ReadMessage(out session, out _);
            for (int i = 0; preLogin[i] != 0xFF; i += 5)
                if (preLogin[i] == 4)
                    mars = preLogin[(preLogin[i + 1] << 8) | preLogin[i + 2]] == 1;
            // Options VERSION (15.0), ENCRYPTION (2, not supported), INSTOPT, THREADID (empty) and MARS as asked.
            Send(0, new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                15, 0, 0, 0, 0, 0, 2, 0, (byte)(mars ? 1 : 0) });
            if (!Login(ReadMessage(out session, out _)))
                return;
            framed = mars;
            while (true)
            {
                byte type;
                byte[] message = ReadMessage(out session, out type);
                BinaryWriter reply = new BinaryWriter(new MemoryStream());
                int start = BitConverter.ToInt32(message, 0);
                // Only SQL batch (1), RPC (3) and transaction manager (14) messages are served.
                // Any other, such as an attention (6) that SQL Server would answer by cancelling
                // the running request, ends the connection.
                if (type == 1)
                    Execute(reply, Encoding.Unicode.GetString(message, start, message.Length - start), null, new List<Parameter>());
                else if (type == 3)
                    Call(reply, message, start);
                else if (type == 14)
                    Transact(reply, BitConverter.ToUInt16(message, start));
                else
                    throw new InvalidDataException("unexpected TDS message type " + type);
                Send(session, ((MemoryStream)reply.BaseStream).ToArray());
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
        finally
        {
            db?.Dispose();
            net.Close();
        }
    }

    bool Login(byte[] login)
    {
        string user = Text(login, 40), password = Text(login, 44);
        MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder
        {
            Server = "localhost", UserID = user, Database = Text(login, 68), AllowUserVariables = true,
            TreatTinyAsBoolean = false, Pooling = false
        };
        // LOGIN7 carries the password with its nibbles swapped and each byte XORed with 0xA5.
        settings.Password = new string(password.Select(c => (char)(((c ^ 0xA5A5) & 0x0F0F) << 4 | ((c ^ 0xA5A5) & 0xF0F0) >> 4)).ToArray());
        BinaryWriter reply = new BinaryWriter(new MemoryStream());
        try
        {
            db = new MySqlConnection(settings.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            Console.WriteLine(e.Message);
            Error(reply, 18456, 14, "Login failed for user '" + user + "'.");
            Done(reply, 0xFD, 2, 0);
            Send(0, ((MemoryStream)reply.BaseStream).ToArray());
            return false;
        }
        EnvChange(reply, 1, VarChar(settings.Database), VarChar("master"));
        EnvChange(reply, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        // The packet size asked for in LOGIN7 is ignored and 4096 is always reported, whereas SQL
        // Server grants the client's size within its limits.
        EnvChange(reply, 4, VarChar(PacketSize.ToString()), VarChar(PacketSize.ToString()));
        byte[] name = VarChar("SQL Server stand-in on MariaDB");
        reply.Write((byte)0xAD);
        reply.Write((ushort)(name.Length + 9));
        reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        reply.Write(name);
        reply.Write(new byte[] { 15, 0, 0, 0 });
        Done(reply, 0xFD, 0, 0);
        Send(0, ((MemoryStream)reply.BaseStream).ToArray());
        return true;
    }

    static string Text(byte[] login, int field)
    {
        return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, field), 2 * BitConverter.ToUInt16(login, field + 2));
    }

    void Call(BinaryWriter reply, byte[] message, int position)
    {
        ushort nameLength = BitConverter.ToUInt16(message, position);
        // SQL Server lets a client name some system procedures by number, such as sp_prepare and
        // sp_execute. Of these, only sp_executesql (10) is recognised here.
        string procedure = nameLength == 0xFFFF && BitConverter.ToUInt16(message, position + 2) == 10 ? "sp_executesql"
            : Encoding.Unicode.GetString(message, position + 2, 2 * nameLength);
        position += nameLength == 0xFFFF ? 6 : 4 + 2 * nameLength;
        List<Parameter> parameters = new List<Parameter>();
        try
        {
            while (position < message.Length)
                parameters.Add(ReadParameter(message, ref position));
        }
        catch (NotSupportedException e)
        {
            // SQL Server accepts other parameter types, such as datetime or uniqueidentifier. Here
            // they fail the whole call with error 206.
            Error(reply, 206, 16, e.Message);
            Done(reply, 0xFE, 2, 0);
            return;
        }
        if (procedure != "sp_executesql")
            Execute(reply, "CALL " + procedure + "(" + string.Join(", ", parameters.Select(p => p.Name)) + ")", procedure, parameters);
        else
            Execute(reply, (string)parameters[0].Value, procedure, parameters.Skip(2).ToList());
    }

    static Parameter ReadParameter(byte[] message, ref int position)
    {
        Parameter parameter = new Parameter { Name = Encoding.Unicode.GetString(message, position + 1, 2 * message[position]) };
        position += 1 + 2 * message[position];
        parameter.Output = (message[position++] & 1) != 0;
        int start = position;
        byte type = message[position++];
        if (type == 0x26 || type == 0x68 || type == 0x6D)
            position += 1;
        else if (type == 0x6A || type == 0x6C)
            position += 3;
        else if (IsText(type))
            position += type == 0x23 || type == 0x63 ? 9 : 7;
        else
            throw new NotSupportedException("Parameter " + parameter.Name + " has TDS type 0x" + type.ToString("X2") + ", which this stand-in does not support.");
        parameter.TypeInfo = message.Skip(start).Take(position - start).ToArray();
        parameter.Value = ReadValue(message, ref position, parameter.TypeInfo);
        return parameter;
    }

    static object ReadValue(byte[] message, ref int position, byte[] typeInfo)
    {
        byte type = typeInfo[0];
        if (IsText(type))
        {
            Encoding encoding = TextEncoding(type);
            // text and ntext have a four-byte length, the others two (or PLP for MAX); all ones means NULL.
            bool isLong = type == 0x23 || type == 0x63;
            if (isLong || BitConverter.ToUInt16(typeInfo, 1) != 0xFFFF)
            {
                int length = isLong ? BitConverter.ToInt32(message, position) : BitConverter.ToUInt16(message, position);
                position += isLong ? 4 : 2;
                if (length == -1 || (!isLong && length == 0xFFFF))
                    return null;
                position += length;
                return encoding.GetString(message, position - length, length);
            }
            // A MAX type comes as PLP: the total length (all ones for NULL), then chunks up to a zero length.
            bool isNull = BitConverter.ToUInt64(message, position) == ulong.MaxValue;
            position += 8;
            if (isNull)
                return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(message, position)) != 0; position += 4 + chunk)
                data.Write(message, position + 4, chunk);
            position += 4;
            return encoding.GetString(data.ToArray());
        }
        int size = message[position++];
        position += size;
        int at = position - size;
        if (size == 0)
            return null;
        if (type == 0x68)
            return message[at] != 0;
        if (type == 0x6D)
            return size == 4 ? BitConverter.ToSingle(message, at) : BitConverter.ToDouble(message, at);
        if (type == 0x26)
            return size == 1 ? message[at] : size == 2 ? BitConverter.ToInt16(message, at)
                : size == 4 ? BitConverter.ToInt32(message, at) : (object)BitConverter.ToInt64(message, at);
        int[] bits = new int[3];
        Buffer.BlockCopy(message, at + 1, bits, 0, Math.Min(size - 1, 12));
        return new decimal(bits[0], bits[1], bits[2], message[at] == 0, typeInfo[3]);
    }

    static void WriteValue(BinaryWriter writer, byte[] typeInfo, object value)
    {
        byte type = typeInfo[0];
        bool isNull = value == null || value is DBNull;
        if (IsText(type))
        {
            byte[] text = isNull ? null : TextEncoding(type).GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            int maximum = BitConverter.ToUInt16(typeInfo, 1);
            if (maximum != 0xFFFF)
            {
                writer.Write((ushort)(isNull ? 0xFFFF : Math.Min(text.Length, maximum)));
                if (!isNull)
                    writer.Write(text, 0, Math.Min(text.Length, maximum));
                return;
            }
            writer.Write(isNull ? ulong.MaxValue : (ulong)text.Length);
            if (!isNull && text.Length > 0)
            {
                writer.Write(text.Length);
                writer.Write(text);
            }
            if (!isNull)
                writer.Write(0);
            return;
        }
        if (isNull)
        {
            writer.Write((byte)0);
            return;
        }
        if (type == 0x68)
        {
            writer.Write((byte)1);
            writer.Write(Convert.ToBoolean(value));
        }
        else if (type == 0x6D)
        {
            writer.Write(typeInfo[1]);
            if (typeInfo[1] == 4)
                writer.Write(Convert.ToSingle(value));
            else
                writer.Write(Convert.ToDouble(value));
        }
        else if (type == 0x26)
        {
            writer.Write(typeInfo[1]);
            writer.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, typeInfo[1]);
        }
        else
        {
            decimal number = Math.Round(Convert.ToDecimal(value), typeInfo[3]);
            int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(number) * (decimal)Math.Pow(10, typeInfo[3])));
            writer.Write((byte)17);
            writer.Write((byte)(number < 0 ? 0 : 1));
            writer.Write(bits[0]);
            writer.Write(bits[1]);
            writer.Write(bits[2]);
            writer.Write(0);
        }
    }

    // Parameters become MariaDB user variables of the same name; output ones are read back afterwards.
    void Execute(BinaryWriter reply, string text, string procedure, List<Parameter> parameters)
    {
        byte done = procedure == null ? (byte)0xFD : (byte)0xFE;
        try
        {
            if (parameters.Count > 0)
            {
                MySqlCommand assign = new MySqlCommand("SET " + string.Join(", ", parameters.Select(p => p.Name + " = ?")), db);
                foreach (Parameter parameter in parameters)
                    assign.Parameters.Add(new MySqlParameter { Value = parameter.Value ?? DBNull.Value });
                assign.ExecuteNonQuery();
            }
            int affected;
            using (MySqlDataReader reader = new MySqlCommand(text, db).ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0)
                        WriteResults(reply, reader, procedure == null ? (byte)0xFD : (byte)0xFF);
                }
                while (reader.NextResult());
                affected = reader.RecordsAffected;
            }
            List<Parameter> outputs = parameters.Where(p => p.Output).ToList();
            object[] values = new object[outputs.Count];
            if (outputs.Count > 0)
            {
                using (MySqlDataReader reader = new MySqlCommand("SELECT " + string.Join(", ", outputs.Select(p => p.Name)), db).ExecuteReader())
                {
                    reader.Read();
                    reader.GetValues(values);
                }
            }
            if (procedure != null)
            {
                reply.Write((byte)0x79);
                reply.Write(0);
            }
            for (int i = 0; i < outputs.Count; i++)
            {
                reply.Write((byte)0xAC);
                reply.Write((ushort)parameters.IndexOf(outputs[i]));
                reply.Write(VarChar(outputs[i].Name));
                reply.Write((byte)1);
                reply.Write(0);
                reply.Write((ushort)1);
                reply.Write(outputs[i].TypeInfo);
                WriteValue(reply, outputs[i].TypeInfo, values[i]);
            }
            Done(reply, done, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0));
        }
        catch (MySqlException e)
        {
            Error(reply, e.Number, 16, e.Message);
            Done(reply, done, 2, 0);
        }
    }

    // Integers go out as bigint, float, double and decimal as float, everything else as nvarchar(max).
    static void WriteResults(BinaryWriter reply, MySqlDataReader reader, byte done)
    {
        byte[][] types = new byte[reader.FieldCount][];
        reply.Write((byte)0x81);
        reply.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            TypeCode code = Type.GetTypeCode(reader.GetFieldType(i));
            types[i] = code >= TypeCode.SByte && code <= TypeCode.UInt64 ? new byte[] { 0x26, 8 }
                : code >= TypeCode.Single && code <= TypeCode.Decimal ? new byte[] { 0x6D, 8 }
                : new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray();
            reply.Write(0);
            reply.Write((ushort)1);
            reply.Write(types[i]);
            reply.Write(VarChar(reader.GetName(i)));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            reply.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
                WriteValue(reply, types[i], reader.GetValue(i));
        }
        Done(reply, done, 0x11, rows, 0xC1);
    }

    void Transact(BinaryWriter reply, ushort request)
    {
        // 5 begins a transaction, 7 commits it and 8 rolls it back; the ENVCHANGE tells SqlClient its descriptor.
        new MySqlCommand(request == 5 ? "START TRANSACTION" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
        byte[] descriptor = new byte[] { 8 }.Concat(BitConverter.GetBytes(request == 5 ? ++transaction : transaction)).ToArray();
        if (request == 5)
            EnvChange(reply, 8, descriptor, new byte[] { 0 });
        else
            EnvChange(reply, request == 7 ? (byte)9 : (byte)10, new byte[] { 0 }, descriptor);
        Done(reply, 0xFD, 0, 0);
    }

    static bool IsText(byte type)
    {
        return type == 0xA7 || type == 0xAF || type == 0xE7 || type == 0xEF || type == 0x23 || type == 0x63;
    }

    static Encoding TextEncoding(byte type)
    {
        return type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode : Ansi;
    }

    static byte[] VarChar(string text)
    {
        return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }

    static void EnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
    {
        writer.Write((byte)0xE3);
        writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
        writer.Write(type);
        writer.Write(newValue);
        writer.Write(oldValue);
    }

    static void Error(BinaryWriter writer, int number, byte severity, string message)
    {
        writer.Write((byte)0xAA);
        writer.Write((ushort)(14 + 2 * message.Length));
        writer.Write(number);
        writer.Write((byte)1);
        writer.Write(severity);
        writer.Write((ushort)message.Length);
        writer.Write(Encoding.Unicode.GetBytes(message));
        writer.Write((ushort)0);
        writer.Write(0);
    }

    static void Done(BinaryWriter writer, byte token, int status, long count, int command = 0)
    {
        writer.Write(token);
        writer.Write((ushort)status);
        writer.Write((ushort)command);
        writer.Write(count);
    }

    byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        net.ReadExactly(buffer, 0, count);
        return buffer;
    }

    // Reads TDS packets up to the end of a message; after a MARS login each packet comes inside an SMP frame.
    byte[] ReadMessage(out ushort session, out byte type)
    {
        while (true)
        {
            session = 0;
            byte[] packet;
            if (framed)
            {
                byte[] header = ReadExactly(16);
                session = BitConverter.ToUInt16(header, 2);
                packet = ReadExactly(BitConverter.ToInt32(header, 4) - 16);
                if (header[1] == 1)
                    received[session] = sent[session] = 0;
                if (header[1] != 8)
                    continue;
                received[session]++;
            }
            else
            {
                byte[] header = ReadExactly(8);
                packet = header.Concat(ReadExactly(((header[2] << 8) | header[3]) - 8)).ToArray();
            }
            if (!messages.TryGetValue(session, out MemoryStream message))
                messages[session] = message = new MemoryStream();
            message.Write(packet, 8, packet.Length - 8);
            type = packet[0];
            if ((packet[1] & 1) != 0)
            {
                messages.Remove(session);
                return message.ToArray();
            }
            if (framed)
                Frame(session, 2, new byte[0]);
        }
    }

    void Send(ushort session, byte[] message)
    {
        for (int offset = 0; offset == 0 || offset < message.Length; offset += PacketSize - 8)
        {
            int length = Math.Min(PacketSize - 8, message.Length - offset);
            byte[] packet = new byte[] { 4, (byte)(offset + length == message.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++packetId, 0 }
                .Concat(message.Skip(offset).Take(length)).ToArray();
            if (framed)
                Frame(session, 8, packet);
            else
                net.Write(packet);
        }
    }

    // SMP frame: the window lets the client send four packets beyond those received on the session.
    void Frame(ushort session, byte flags, byte[] data)
    {
        BinaryWriter writer = new BinaryWriter(new MemoryStream());
        writer.Write((byte)0x53);
        writer.Write(flags);
        writer.Write(session);
        writer.Write(16 + data.Length);
        writer.Write(flags == 8 ? ++sent[session] : sent[session]);
        writer.Write(received[session] + 4);
        writer.Write(data);
        net.Write(((MemoryStream)writer.BaseStream).ToArray());
    }
}
