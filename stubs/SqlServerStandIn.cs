// SqlServerStandIn: a stand-in for SQL Server, for the tests and the example only; it is not a database.
// It listens on 127.0.0.1 and speaks just enough TDS 7.4 for System.Data.SqlClient: it answers PRELOGIN
// (no encryption) and LOGIN7 (accepting any login), and for each RPC request (sp_executesql) keeps the
// statement text and the parameter values for its caller to read, then answers with one row of one INT
// column holding the next id from its own counter. It runs no T-SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALRELIO.Stubs
{
    public class SqlServerStandIn : IDisposable
    {
        public class Request
        {
            public string Statement;
            public Dictionary<string, string> Parameters = new Dictionary<string, string>();
        }

        private const byte PACKET_PRELOGIN = 0x12, PACKET_LOGIN7 = 0x10, PACKET_RPC = 0x03, PACKET_REPLY = 0x04;
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Request> m_Requests = new List<Request>();
        private int m_nLastID;

        public SqlServerStandIn()
        {
            m_Listener.Start();
            Task.Run(AcceptLoop);
        }

        public string ConnectionString
        {
            get { return "Server=127.0.0.1," + ((IPEndPoint)m_Listener.LocalEndpoint).Port + ";User Id=im;Password=im"; }
        }

        /// <summary>the RPC requests received so far, oldest first</summary>
        public List<Request> Requests
        {
            get { lock (m_Requests) return new List<Request>(m_Requests); }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await m_Listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    while (true)
                    {
                        byte[] payload = ReadMessage(stream, out byte type);
                        if (type == PACKET_PRELOGIN)
                        {
                            // VERSION (offset 11, 6 bytes), ENCRYPTION (offset 17, 1 byte) = 2: not supported
                            Reply(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                        }
                        else if (type == PACKET_LOGIN7)
                        {
                            Reply(stream, LoginAnswer());
                        }
                        else if (type == PACKET_RPC)
                        {
                            Request request = DecodeRpc(payload);
                            lock (m_Requests) m_Requests.Add(request);
                            Reply(stream, RowAnswer(Interlocked.Increment(ref m_nLastID)));
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                catch (Exception) { } // the client closed the connection
            }
        }

        // a message is one or more packets: 8-byte header (type, status whose bit 0 ends it, big-endian length)
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                payload.Write(data);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return payload.ToArray();
        }

        private static void Reply(Stream stream, byte[] payload)
        {
            byte[] packet = new byte[payload.Length + 8];
            packet[0] = PACKET_REPLY;
            packet[1] = 0x01;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = 1;
            payload.CopyTo(packet, 8);
            stream.Write(packet);
        }

        private static byte[] LoginAnswer()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ENVCHANGE type 7: the 5-byte SQL collation
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7);
            w.Write((byte)5); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); w.Write((byte)0);
            // LOGINACK: interface 1, TDS 7.4, program name, program version
            byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + name.Length + 4)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.Write((byte)(name.Length / 2)); w.Write(name);
            w.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(w, 0, 0);
            return ms.ToArray();
        }

        private static byte[] RowAnswer(int nID)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // COLMETADATA: one unnamed column of type INT4
            w.Write((byte)0x81); w.Write((ushort)1); w.Write((uint)0); w.Write((ushort)0); w.Write((byte)0x38); w.Write((byte)0);
            w.Write((byte)0xD1); w.Write(nID);
            WriteDone(w, 0x10, 1);
            return ms.ToArray();
        }

        private static void WriteDone(BinaryWriter w, ushort nStatus, ulong nRowCount)
        {
            w.Write((byte)0xFD); w.Write(nStatus); w.Write((ushort)0); w.Write(nRowCount);
        }

        // RPC: ALL_HEADERS, procedure (id or name), option flags, then the parameters
        private static Request DecodeRpc(byte[] payload)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(payload));
            r.ReadBytes(r.ReadInt32() - 4);
            ushort nNameLength = r.ReadUInt16();
            r.ReadBytes(nNameLength == 0xFFFF ? 2 : nNameLength * 2);
            r.ReadUInt16();
            Request request = new Request();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string strName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                byte nType = r.ReadByte();
                string strValue;
                if (nType == 0x63)
                {
                    // NTEXT, which the client takes for a statement of over 4000 characters
                    r.ReadBytes(4 + 5);
                    strValue = Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
                }
                else if (nType == 0xE7)
                {
                    ushort nMaxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    strValue = nMaxLength == 0xFFFF ? ReadPlp(r) : Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
                }
                else
                {
                    throw new NotSupportedException("SqlServerStandIn decodes NVARCHAR and NTEXT parameters only");
                }
                if (request.Statement == null)
                    request.Statement = strValue;
                else
                    request.Parameters[strName] = strValue;
            }
            return request;
        }

        // nvarchar(max): 8-byte total length, then chunks each led by a 4-byte length, ended by an empty chunk
        private static string ReadPlp(BinaryReader r)
        {
            r.ReadUInt64();
            MemoryStream value = new MemoryStream();
            for (int nChunk = r.ReadInt32(); nChunk != 0; nChunk = r.ReadInt32())
                value.Write(r.ReadBytes(nChunk));
            return Encoding.Unicode.GetString(value.ToArray());
        }
    }
}
