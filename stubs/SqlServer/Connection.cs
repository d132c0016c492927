// Stand-in SQL Server: part of the stand-in for this project's tests and tries, not SQL Server.
// Connection.cs serves one client connection on its own thread: PRELOGIN, LOGIN7 (checked by
// Logins, a refusal is recorded by Events), then SQL batches, sp_executesql RPCs and attentions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class Connection
    {
        private static int _lastSpid = 50;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Catalog _catalog;
        private readonly int _spid = Interlocked.Increment(ref _lastSpid);
        private uint _tdsVersion = 0x74000004;
        private int _packetSize = 4096;
        private Session _session;
        private bool _attention;

        public Connection(TcpClient client, Catalog catalog)
        {
            _client = client;
            _stream = client.GetStream();
            _catalog = catalog;
        }

        public void Run()
        {
            try
            {
                TdsMessage message;
                while ((message = TdsMessage.Read(_stream)) != null)
                {
                    switch (message.Type)
                    {
                        case PacketType.PreLogin:
                            PreLogin();
                            break;
                        case PacketType.Login7:
                            if (!Login(message.Data))
                                return;
                            break;
                        case PacketType.Batch:
                            if (_session == null) return;
                            var batch = new TdsReader(message.Data);
                            if (_tdsVersion >= 0x72000000)
                                batch.SkipAllHeaders();
                            Execute(batch.Unicode((message.Data.Length - batch.Position) / 2), new Dictionary<string, object>(), false);
                            break;
                        case PacketType.Rpc:
                            if (_session == null) return;
                            Rpc(message.Data);
                            break;
                        case PacketType.Attention:
                            SendDone(TdsWriter.Done, TdsWriter.DoneAttention);
                            break;
                        default:
                            SendDone(TdsWriter.Done, 0);
                            break;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                _client.Close();
            }
        }

        private void SendDone(byte token, int status)
        {
            var w = new TdsWriter(_tdsVersion);
            w.DoneToken(token, status, 0, 0);
            w.Send(_stream, _packetSize, _spid);
        }

        /// <summary>PRELOGIN answer: version 11.0.2100, encryption not supported, no instance, no MARS.</summary>
        private void PreLogin()
        {
            byte[] version = { 11, 0, 2100 >> 8, 2100 & 0xFF, 0, 0 };
            var options = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0, version),
                new KeyValuePair<byte, byte[]>(1, new byte[] { 2 }),   // ENCRYPT_NOT_SUP
                new KeyValuePair<byte, byte[]>(2, new byte[] { 0 }),
                new KeyValuePair<byte, byte[]>(4, new byte[] { 0 })
            };
            var w = new TdsWriter(_tdsVersion);
            int offset = options.Count * 5 + 1;
            foreach (var o in options)
            {
                w.Byte(o.Key);
                w.Byte(offset >> 8); w.Byte(offset);
                w.Byte(o.Value.Length >> 8); w.Byte(o.Value.Length);
                offset += o.Value.Length;
            }
            w.Byte(0xFF);
            foreach (var o in options)
                w.Raw(o.Value);
            w.Send(_stream, _packetSize, _spid);
        }

        /// <summary>LOGIN7: true when the login succeeded; a refused login gets its errors and the connection ends.</summary>
        private bool Login(byte[] data)
        {
            int packetSize;
            var login = TdsRequests.ParseLogin7(data, out _tdsVersion, out packetSize);
            if (_tdsVersion > 0x74000004)
                _tdsVersion = 0x74000004;
            login.ClientAddress = ((IPEndPoint)_client.Client.RemoteEndPoint).Address.ToString();
            string database;
            var failure = Logins.Check(_catalog, login, _spid, out database);
            var w = new TdsWriter(_tdsVersion);
            if (failure != null)
            {
                Events.Raise(failure.Event);
                foreach (var e in failure.ClientErrors)
                    w.Message(e.Number, e.State, e.Class, e.Message);
                w.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
                w.Send(_stream, _packetSize, _spid);
                return false;
            }
            _session = new Session
            {
                Id = _spid,
                Database = database,
                UserName = _catalog.FindPrincipal(login.UserName).Name,
                AppName = login.AppName,
                HostName = login.HostName,
                ClientAddress = login.ClientAddress,
                ClientPid = login.ClientPid
            };
            if (packetSize >= 512 && packetSize <= 32767)
                _packetSize = packetSize;
            w.EnvChange(1, database, "master");
            w.Message(5701, 2, 0, string.Format("Changed database context to '{0}'.", database));
            w.EnvChangeCollation();
            w.EnvChange(2, "us_english", "");
            w.Message(5703, 1, 0, "Changed language setting to us_english.");
            w.LoginAck(_tdsVersion);
            w.EnvChange(4, _packetSize.ToString(), "4096");
            w.DoneToken(TdsWriter.Done, 0, 0, 0);
            w.Send(_stream, _packetSize, _spid);
            return true;
        }

        /// <summary>RPC: sp_executesql (id 10 or by name) with @stmt, @params and the parameter values.</summary>
        private void Rpc(byte[] data)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            string procedure;
            try
            {
                procedure = TdsRequests.ParseRpc(data, _tdsVersion >= 0x72000000, parameters);
            }
            catch (SqlServerError e)
            {
                SendError(e, true);
                return;
            }
            string bare = procedure.Split('.').Last().Trim('[', ']');
            if (procedure != "#10" && !bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                SendError(new SqlServerError(2812, 62, 16, string.Format("Could not find stored procedure '{0}'.", procedure)), true);
                return;
            }
            string statement = parameters.Count > 0 ? parameters[0].Value as string : null;
            if (statement == null)
            {
                SendError(new SqlServerError(214, 2, 16, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'."), true);
                return;
            }
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parameters.Skip(2))
                values[p.Key] = p.Value;
            Execute(statement, values, true);
        }

        private void SendError(SqlServerError e, bool rpc)
        {
            var w = new TdsWriter(_tdsVersion);
            w.Message(e.Number, e.State, e.Class, e.Message);
            w.DoneToken(rpc ? TdsWriter.DoneProc : TdsWriter.Done, TdsWriter.DoneError, 0, 0);
            w.Send(_stream, _packetSize, _spid);
        }

        /// <summary>Runs a statement and sends its results, its error, or the attention acknowledgement.</summary>
        private void Execute(string sql, IDictionary<string, object> parameters, bool rpc)
        {
            var results = new List<Result>();
            SqlServerError error = null;
            _attention = false;
            try
            {
                Statements.Execute(_catalog, _session, sql, parameters, results, WaitForAttention);
            }
            catch (SqlServerError e)
            {
                error = e;
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any exception other than SqlServerError or IOException is reported to the client
                // as error 50000 carrying that exception's message; a real SQL Server has no such
                // error path.
                error = new SqlServerError(50000, 1, 16, "The stand-in failed: " + e.Message);
            }
            var w = new TdsWriter(_tdsVersion);
            if (_attention)
            {
                w.DoneToken(TdsWriter.Done, TdsWriter.DoneAttention, 0, 0);
                w.Send(_stream, _packetSize, _spid);
                return;
            }
            if (error == null && (results.Count == 0 || results[results.Count - 1] is DatabaseChange))
                results.Add(new Done());
            byte done = rpc ? TdsWriter.DoneInProc : TdsWriter.Done;
            for (int i = 0; i < results.Count; i++)
            {
                int more = rpc || error != null || i < results.Count - 1 ? TdsWriter.DoneMore : 0;
                var change = results[i] as DatabaseChange;
                var rs = results[i] as ResultSet;
                var d = results[i] as Done;
                if (change != null)
                {
                    _session.Database = change.NewName;
                    w.EnvChange(1, change.NewName, change.OldName ?? "");
                    w.Message(5701, 1, 0, string.Format("Changed database context to '{0}'.", change.NewName));
                }
                else if (rs != null)
                {
                    w.ColumnMetadata(rs.Columns);
                    foreach (var row in rs.Rows)
                        w.Row(rs.Columns, row);
                    w.DoneToken(done, more | TdsWriter.DoneCount, 0xC1, rs.Rows.Count);
                }
                else if (d != null)
                    w.DoneToken(done, more, 0, 0);
            }
            if (error != null)
                w.Message(error.Number, error.State, error.Class, error.Message);
            if (rpc)
                w.ReturnStatus(error == null ? 0 : -6);
            if (rpc || error != null)
                w.DoneToken(rpc ? TdsWriter.DoneProc : TdsWriter.Done, error == null ? 0 : TdsWriter.DoneError, 0, 0);
            w.Send(_stream, _packetSize, _spid);
        }

        /// <summary>Waits up to ms for the client; true when it sent an attention (a closed connection throws).</summary>
        private bool WaitForAttention(int ms)
        {
            if (!_client.Client.Poll(ms * 1000, SelectMode.SelectRead))
                return false;
            var message = TdsMessage.Read(_stream);
            if (message == null)
                throw new IOException("The client closed the connection.");
            if (message.Type == PacketType.Attention)
                _attention = true;
            return _attention;
        }
    }
}
