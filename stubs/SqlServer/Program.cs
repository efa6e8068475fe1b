// Stand-in for SQL Server, which can't be had here: `mono SqlServer.exe PORT FOLDER` speaks TDS on
// 127.0.0.1:PORT and runs each SQL batch in the SQLite file FOLDER/<Database>.db of the login.
// Called features only: no TLS, no RPC, SQLite's own dialect, every column sent as NVARCHAR.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Serves TDS on loopback with one thread per accepted client, answering PRELOGIN, LOGIN7 and
    /// SQL batch messages by writing tokens into a buffer that is then cut into packets. Any other
    /// message type, such as an RPC request, gets no packets back at all, unlike SQL Server, which
    /// answers it.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client.GetStream(), args[1])).Start();
            }
        }

        static void Serve(NetworkStream stream, string folder)
        {
            SqliteConnection db = null;
            BinaryReader reader = new BinaryReader(stream);
            byte type;
            byte[] message;
            while ((message = Receive(reader, out type)) != null)
            {
                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                if (type == 0x12) // PRELOGIN: VERSION 0.0.0.0, ENCRYPTION NOT_SUP
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 0, 0, 0, 0, 0, 0, 2 });
                else if (type == 0x10) // LOGIN7: the database's offset and length stand at 68
                {
                    // Only the database name is read from LOGIN7. The user name and password are
                    // never checked, so any login succeeds wherever the file exists, whereas SQL
                    // Server rejects a login it does not know.
                    string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                    string path = Path.Combine(folder, database + ".db");
                    if (File.Exists(path))
                    {
                        db = new SqliteConnection("Data Source=" + path);
                        db.Open();
                        w.Write((byte)0xAD); // LOGINACK, TDS 7.4
                        w.Write((ushort)(10 + 2 * "SQLite".Length));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        w.Write((byte)"SQLite".Length);
                        w.Write("SQLite".ToCharArray());
                        w.Write(0);
                        Done(w, 0, 0);
                    }
                    else
                        Error(w, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                }
                else if (type == 0x01) // SQL batch, after its ALL_HEADERS
                {
                    int headers = BitConverter.ToInt32(message, 0);
                    Run(w, db, Encoding.Unicode.GetString(message, headers, message.Length - headers));
                }
                byte[] data = reply.ToArray();
                // Packets of at most 4096 bytes, the size the client asks for.
                for (int at = 0; at < data.Length; at += 4088)
                {
                    int n = Math.Min(4088, data.Length - at);
                    stream.Write(new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 }, 0, 8);
                    stream.Write(data, at, n);
                }
            }
            stream.Dispose();
            if (db != null)
                db.Dispose();
        }

        static byte[] Receive(BinaryReader reader, out byte type)
        {
            // A message is the bodies of its packets, up to the one whose status says end of message.
            MemoryStream message = new MemoryStream();
            byte[] header;
            type = 0;
            do
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8)
                    return null;
                type = header[0];
                byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static void Run(BinaryWriter w, SqliteConnection db, string sql)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        Done(w, 0x10, reader.RecordsAffected);
                        return;
                    }
                    w.Write((byte)0x81); // COLMETADATA: nullable NVARCHAR(4000), Latin1_General collation
                    w.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0, 0x34 });
                        w.Write((byte)reader.GetName(i).Length);
                        w.Write(reader.GetName(i).ToCharArray());
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        w.Write((byte)0xD1); // ROW
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string value = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                            w.Write(value == null ? (ushort)0xFFFF : (ushort)(2 * value.Length));
                            w.Write((value ?? "").ToCharArray());
                        }
                    }
                    Done(w, 0x10, rows);
                }
            }
            catch (Exception e)
            {
                w.BaseStream.SetLength(0);
                // Every failing batch drops any tokens already written and reports error 50000
                // with SQLite's message, where SQL Server would give its own number and text for
                // the fault.
                Error(w, 50000, e.Message);
            }
        }

        static void Error(BinaryWriter w, int number, string text)
        {
            w.Write((byte)0xAA); // ERROR of class 16, then a DONE that tells of it
            w.Write((ushort)(14 + 2 * text.Length));
            w.Write(number);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)text.Length);
            w.Write(text.ToCharArray());
            w.Write(new byte[] { 0, 0 });
            w.Write(0);
            Done(w, 2, 0);
        }

        static void Done(BinaryWriter w, int status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
