// Stand-in for SQL Server: a small TDS listener on 127.0.0.1 that runs the SQL that ClusteringDALC sends in
// SQLite, one file FOLDER/NAME.db for each database name.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        private static readonly Regex IfExists = new Regex(@"^\s*if (not )?exists \(([^()]*)\)\s*([^;]*;?)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Delete = new Regex(@"delete (\w+) from (\w+) \1\b", RegexOptions.IgnoreCase);
        private static readonly Regex Update = new Regex(@"update (\w+)\s+set \1\.(\S+)\s+from (\w+) \1\b", RegexOptions.IgnoreCase);

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]).Join();
        }

        public static Thread Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, folder)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private static void Serve(TcpClient client, string folder)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                SqliteConnection db = null;
                try
                {
                    while (true)
                    {
                        byte[] message = Receive(stream, out int type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
                            db = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".db"));
                            db.Open();
                            // Any database name in the login opens or creates its own SQLite file,
                            // and the user name and password are never checked. SQL Server, by
                            // contrast, authenticates the login and refuses a database that does
                            // not exist.
                            w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                            WriteDone(w, 0xFD, 0, 0);
                        }
                        else
                        {
                            Execute(message, type, db, w);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    if (db != null) db.Dispose();
                }
            }
        }

        private static byte[] Receive(NetworkStream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(NetworkStream stream, byte[] reply)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(reply.Length - offset, 4088);
                stream.Write(new byte[] { 4, (byte)(offset + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// 执行SQL Batch或RPC（sp_executesql），结果写成TDS令牌
        /// </summary>
        private static void Execute(byte[] message, int type, SqliteConnection db, BinaryWriter w)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.ReadBytes(r.ReadInt32() - 4);
            SqliteCommand cmd = db.CreateCommand();
            string sql;
            if (type == 0x01)
            {
                sql = Encoding.Unicode.GetString(r.ReadBytes(message.Length));
            }
            else
            {
                r.ReadBytes(6);
                ReadParameter(r, out object value);
                sql = (string)value;
                ReadParameter(r, out value);
                while (r.BaseStream.Position < message.Length)
                {
                    string name = ReadParameter(r, out value);
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
            }
            try
            {
                // Only a leading if exists or if not exists, the delete alias from form and the
                // update alias set from form are rewritten. Other T-SQL reaches SQLite unchanged,
                // whereas SQL Server runs T-SQL itself.
                Match m = IfExists.Match(sql);
                if (m.Success)
                {
                    cmd.CommandText = m.Groups[2].Value;
                    bool found;
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        found = reader.Read();
                    }
                    sql = (found != m.Groups[1].Success ? m.Groups[3].Value : ";") + m.Groups[4].Value;
                }
                cmd.CommandText = Update.Replace(Delete.Replace(sql, "delete from $2 as $1"), "update $3 as $1 set $2");
                int affected;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        WriteResult(reader, w);
                    }
                    while (reader.NextResult());
                    affected = reader.RecordsAffected;
                }
                WriteDone(w, type == 0x01 ? 0xFD : 0xFE, affected < 0 ? 0 : 0x10, Math.Max(affected, 0));
            }
            catch (Exception e)
            {
                w.BaseStream.SetLength(0);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + e.Message.Length * 2));
                // Every failure goes out as error number 50000, state 1 and class 16, carrying the
                // SQLite message. SQL Server sends the number and severity of the actual error.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write(new byte[6]);
                WriteDone(w, type == 0x01 ? 0xFD : 0xFE, 0x02, 0);
            }
        }

        /// <summary>
        /// 读一个RPC参数：名称、状态、INTN或NVARCHAR的值
        /// </summary>
        private static string ReadParameter(BinaryReader r, out object value)
        {
            string name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            value = null;
            if (r.ReadByte() == 0x26)
            {
                r.ReadByte();
                if (r.ReadByte() == 4) value = r.ReadInt32();
                return name;
            }
            ushort max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                if (length != 0xFFFF) value = Encoding.Unicode.GetString(r.ReadBytes(length));
                return name;
            }
            if (r.ReadUInt64() == ulong.MaxValue) return name;
            MemoryStream text = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
            {
                text.Write(r.ReadBytes(chunk));
            }
            value = Encoding.Unicode.GetString(text.ToArray());
            return name;
        }

        private static void WriteResult(SqliteDataReader reader, BinaryWriter w)
        {
            if (reader.FieldCount == 0) return;
            bool[] isInt = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Columns whose SQLite type name contains "int" are described as 4-byte integers
                // and all others as nvarchar(max). SQL Server reports each column's real type, so
                // a float column, for example, reaches the client here as text.
                isInt[i] = reader.GetDataTypeName(i).ToLower().Contains("int");
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                w.Write(isInt[i] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                w.Write((byte)reader.GetName(i).Length);
                w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }
            long count = 0;
            for (; reader.Read(); count++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (isInt[i])
                    {
                        w.Write((byte)(reader.IsDBNull(i) ? 0 : 4));
                        if (!reader.IsDBNull(i)) w.Write(reader.GetInt32(i));
                    }
                    else if (reader.IsDBNull(i))
                    {
                        w.Write(ulong.MaxValue);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        w.Write((ulong)text.Length);
                        if (text.Length > 0) w.Write(text.Length);
                        w.Write(text);
                        w.Write(0);
                    }
                }
            }
            WriteDone(w, 0xFD, 0x11, count);
        }

        private static void WriteDone(BinaryWriter w, int token, int status, long count)
        {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)(status == 0x11 ? 0xC1 : 0));
            w.Write(count);
        }
    }
}
