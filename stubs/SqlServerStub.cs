// Stand-in for the SQL Server instance SQLEXPDALRADOR1: the SQL Server Browser answer on UDP 1434
// and TDS 7.4 on a loopback TCP port, with SQLite doing the SQL work (SqlDatabase.cs). It speaks
// only as much of the protocol as System.Data.SqlClient uses for this program; it is not SQL Server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class SqlServerStub : IDisposable
    {
        public const string InstanceName = "SQLEXPDALRADOR1";

        private readonly TcpListener listener;
        private readonly UdpClient browser;
        private readonly string dataFolder;
        private int nextSpid = 51;

        public int Port { get; }

        /// <summary>
        /// Serves the databases kept in dataFolder: TDS on port (0 takes a free one) and the
        /// Browser answer on browserPort, both on 127.0.0.1.
        /// </summary>
        public SqlServerStub(string dataFolder, int port = 0, int browserPort = 1434)
        {
            this.dataFolder = dataFolder;
            SqlDatabase.CreateMaster(dataFolder);

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, browserPort));

            new Thread(Accept) { IsBackground = true, Name = "SqlServerStub" }.Start();
            new Thread(AnswerBrowser) { IsBackground = true, Name = "SqlBrowserStub" }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            browser.Dispose();
        }

        /// <summary>
        /// SQL Server Resolution Protocol: a CLNT_UCAST_INST request (0x04, the instance name)
        /// for this instance is answered with SVR_RESP (0x05, size, text) naming the TCP port.
        /// </summary>
        private void AnswerBrowser()
        {
            while (true)
            {
                IPEndPoint? client = null;
                byte[] request;
                try
                {
                    request = browser.Receive(ref client);
                }
                catch (Exception)
                {
                    return;
                }

                // Only a unicast request for this one instance is answered. SQL Server Browser
                // also answers broadcast and enumeration requests, which are ignored here.
                if (request.Length < 2 || request[0] != 0x04 ||
                    !Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals(InstanceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The version and the port are fixed for this process, not read from an installed
                // server.
                byte[] text = Encoding.ASCII.GetBytes(
                    $"ServerName;{Environment.MachineName};InstanceName;{InstanceName};IsClustered;No;Version;16.0.1000.6;tcp;{Port};;");
                byte[] response = new byte[3 + text.Length];
                response[0] = 0x05;
                BitConverter.GetBytes((ushort)text.Length).CopyTo(response, 1);
                text.CopyTo(response, 3);
                browser.Send(response, response.Length, client);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                int spid = Interlocked.Increment(ref nextSpid);
                new Thread(() => new TdsSession(client, new SqlDatabase(dataFolder), spid).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers them.
    /// </summary>
    internal sealed class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private static long nextTransaction = 0;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly SqlDatabase database;
        private readonly ushort spid;
        private int packetSize = 4096;
        private byte[]? transactionId;

        internal TdsSession(TcpClient client, SqlDatabase database, int spid)
        {
            this.client = client;
            this.database = database;
            this.spid = (ushort)spid;
            stream = client.GetStream();
        }

        internal void Run()
        {
            using (client)
            using (database)
            {
                try
                {
                    while (true)
                    {
                        byte type, status;
                        byte[]? message = ReadMessage(out type, out status);
                        if (message == null)
                        {
                            return;
                        }

                        // a pooled connection handed out again: its open transaction ends
                        if ((status & 0x08) != 0 && transactionId != null)
                        {
                            // SQL Server resets the whole session state on this flag. Here only
                            // the open transaction is rolled back, and the attached databases stay
                            // attached.
                            database.Rollback();
                            transactionId = null;
                        }

                        TokenWriter reply = new TokenWriter();
                        switch (type)
                        {
                            case PreLogin:
                                WritePreLogin(reply);
                                break;
                            case Login7:
                                WriteLogin(message, reply);
                                break;
                            case SqlBatch:
                                RunBatch(message, reply);
                                break;
                            case Rpc:
                                RunRpc(message, reply);
                                break;
                            case TransactionManager:
                                RunTransactionRequest(message, reply);
                                break;
                            case Attention:
                                // SQL Server stops the running request on an attention. Here each
                                // batch has already finished before the next message is read, so
                                // the DONE with the attention bit is sent at once and nothing is
                                // cancelled.
                                reply.Done(0xFD, DoneAttention, 0, 0);
                                break;
                            default:
                                return;
                        }
                        Send(reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message (8-byte headers, the last with the EOM bit) and
        /// returns their payload; the status is the first packet's. Null when the client closed.
        /// </summary>
        private byte[]? ReadMessage(out byte type, out byte status)
        {
            type = 0;
            status = 0;
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header))
                {
                    return null;
                }

                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }

                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                {
                    return null;
                }
                payload.Write(body, 0, body.Length);

                if ((header[1] & 0x01) != 0)
                {
                    return payload.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result, split into packets of the negotiated size.
        /// </summary>
        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        /// <summary>
        /// PRELOGIN answer: version, encryption not supported (the login travels in clear, as
        /// the client asks), no instance mismatch, no MARS.
        /// </summary>
        private static void WritePreLogin(TokenWriter reply)
        {
            byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte((byte)(i == 3 ? 4 : i));
                reply.UInt16BigEndian((ushort)offset);
                reply.UInt16BigEndian((ushort)options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options)
            {
                reply.Bytes(option);
            }
        }

        /// <summary>
        /// Any login is accepted: the database, collation and packet size, LOGINACK, DONE.
        /// </summary>
        private void WriteLogin(byte[] login, TokenWriter reply)
        {
            // SQL Server checks the login and password and refuses a bad one. Here every login
            // succeeds, whatever user, password or server name it carries.
            int requestedSize = BitConverter.ToInt32(login, 8);
            string oldSize = packetSize.ToString();
            if (requestedSize >= 512)
            {
                packetSize = Math.Min(requestedSize, 32767);
            }

            // The database named in the login record is ignored, so the session always reports
            // master, unlike SQL Server, which switches to the requested database.
            reply.EnvChange(1, w => { w.BVarChar("master"); w.BVarChar("master"); });
            reply.EnvChange(7, w => { w.Byte((byte)TdsValue.Collation.Length); w.Bytes(TdsValue.Collation); w.Byte(0); });
            reply.EnvChange(4, w => { w.BVarChar(packetSize.ToString()); w.BVarChar(oldSize); });
            reply.Token(0xAD, w =>
            {
                w.Byte(1);
                w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.BVarChar("Microsoft SQL Server");
                w.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
            });
            reply.Done(0xFD, 0, 0, 0);
        }

        private void RunBatch(byte[] message, TokenWriter reply)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Execute(sql, new Dictionary<string, object?>(), reply, 0xFD);
        }

        /// <summary>
        /// RPC: only sp_executesql, whose first two parameters are the statement and the
        /// parameter declarations, and the rest the values by name.
        /// </summary>
        private void RunRpc(byte[] message, TokenWriter reply)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32();

            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16();

            List<KeyValuePair<string, object?>> parameters = new List<KeyValuePair<string, object?>>();
            // a value parameter sent with the default flag (0x02) has no value, and sp_executesql
            // declarations have no defaults, so SQL Server refuses the call
            string? notSupplied = null;
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    if ((reader.ReadByte() & 0x02) != 0 && parameters.Count >= 2)
                    {
                        notSupplied ??= name;
                    }
                    parameters.Add(new KeyValuePair<string, object?>(name, TdsValue.Read(reader)));
                }
            }
            catch (NotSupportedException ex)
            {
                reply.Error(ex.Message);
                reply.Done(0xFE, DoneError, 0, 0);
                return;
            }

            // SQL Server runs any stored procedure by name. Here every procedure other than
            // sp_executesql is refused with this message.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
            {
                reply.Error($"Could not find stored procedure '{procedure}'.");
                reply.Done(0xFE, DoneError, 0, 0);
                return;
            }

            if (notSupplied != null)
            {
                reply.Error($"The parameterized query '({parameters[1].Value})' expects the parameter '{notSupplied}', which was not supplied.");
                reply.Done(0xFE, DoneError, 0, 0);
                return;
            }

            Dictionary<string, object?> values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < parameters.Count; i++)
            {
                values[parameters[i].Key] = parameters[i].Value;
            }

            if (Execute((string?)parameters[0].Value ?? "", values, reply, 0xFF))
            {
                reply.Byte(0x79);
                reply.Int32(0);
                reply.Done(0xFE, 0, 0, 0);
            }
            else
            {
                reply.Done(0xFE, DoneError, 0, 0);
            }
        }

        /// <summary>
        /// Runs one batch through SQLite and writes its result sets and DONE (doneToken), or the
        /// ERROR token with the SQLite message. False when the batch failed.
        /// </summary>
        private bool Execute(string sql, Dictionary<string, object?> parameters, TokenWriter reply, byte doneToken)
        {
            ushort more = doneToken == 0xFF ? DoneMore : (ushort)0;
            try
            {
                SqlResult result = database.Execute(sql, parameters);
                foreach (SqlResultSet resultSet in result.ResultSets)
                {
                    TdsValue.WriteResultSet(reply, resultSet);
                    reply.Done(doneToken, (ushort)(DoneCount | more), 0xC1, resultSet.Rows.Count);
                }

                if (result.ResultSets.Count == 0)
                {
                    reply.Done(doneToken, (ushort)((result.RecordsAffected >= 0 ? DoneCount : 0) | more),
                        result.Command, Math.Max(result.RecordsAffected, 0));
                }
                return true;
            }
            catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException || ex is InvalidOperationException)
            {
                // The text is SQLite's own message, or one raised in SqlDatabase, not SQL Server's
                // wording, and it is always sent as error 50000 of class 16.
                reply.Error(ex.Message);
                if (doneToken == 0xFD)
                {
                    reply.Done(0xFD, DoneError, 0, 0);
                }
                return false;
            }
        }

        /// <summary>
        /// Transaction manager requests: begin (5), commit (7) and rollback (8), answered with the
        /// transaction ENVCHANGE that carries the 8-byte descriptor.
        /// </summary>
        private void RunTransactionRequest(byte[] message, TokenWriter reply)
        {
            int start = BitConverter.ToInt32(message, 0);
            ushort request = BitConverter.ToUInt16(message, start);
            try
            {
                switch (request)
                {
                    case 5:
                        // The isolation level and the transaction name in the begin request are
                        // ignored. SQLite's BEGIN is used as it is, while SQL Server applies the
                        // requested level.
                        database.Begin();
                        transactionId = BitConverter.GetBytes(Interlocked.Increment(ref nextTransaction));
                        reply.EnvChange(8, w => { w.Byte(8); w.Bytes(transactionId); w.Byte(0); });
                        break;
                    case 7:
                    case 8:
                        byte[] ended = transactionId ?? new byte[8];
                        if (request == 7)
                        {
                            database.Commit();
                        }
                        else
                        {
                            database.Rollback();
                        }
                        transactionId = null;
                        reply.EnvChange((byte)(request == 7 ? 9 : 10), w => { w.Byte(0); w.Byte(8); w.Bytes(ended); });
                        break;
                    default:
                        // SQL Server also serves other transaction manager requests, such as
                        // savepoints. Here any request other than begin, commit and rollback ends
                        // in this error.
                        reply.Error($"Transaction request {request} is not supported.");
                        reply.Done(0xFD, DoneError, 0, 0);
                        return;
                }
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                reply.Error(ex.Message);
                reply.Done(0xFD, DoneError, 0, 0);
            }
        }
    }
}
