// Stand-in for SQL Server (see Program.cs): one client connection. Answers PRELOGIN and LOGIN7, then
// serves SQL batches, sp_executesql RPCs, transaction-manager requests and attentions until the
// client disconnects. Each connection has its own PostgreSQL connection.
using System.Data;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn.Tds;

internal sealed partial class TdsSession(TcpClient client, NpgsqlDataSource dataSource, IBatchRunner runner, ushort spid)
{
    // Tokens of the response stream.
    private const byte TokenReturnStatus = 0x79, TokenError = 0xAA, TokenInfo = 0xAB, TokenLoginAck = 0xAD, TokenEnvChange = 0xE3,
        TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
    // DONE status bits, and the "current command" values SqlClient looks at (SELECT counts are not rows affected).
    private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const int CurCmdSelect = 0xC1, CurCmdOther = 0x00;
    // ENVCHANGE types.
    private const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7, EnvBeginTran = 8, EnvCommitTran = 9, EnvRollbackTran = 10;

    private const string ServerName = "SQLSTANDIN";
    private static readonly bool Trace = Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1";

    private readonly TdsPacketStream _tds = new(client.GetStream(), spid);
    private SessionState? _session;
    private long _lastTransactionId;
    private long _transactionId;

    /// <summary>Serves the connection until the client leaves; never throws.</summary>
    public void Run()
    {
        try
        {
            client.NoDelay = true;
            if (!PreLogin() || !Login()) return;
            while (_tds.ReadMessage() is { } message)
            {
                if ((message.Status & (TdsMessage.StatusResetConnection | TdsMessage.StatusResetConnectionSkipTran)) != 0)
                    ResetConnection(keepTransaction: (message.Status & TdsMessage.StatusResetConnection) == 0);
                switch (message.Type)
                {
                    case PacketType.SqlBatch: SqlBatch(message.Payload); break;
                    case PacketType.Rpc: Rpc(message.Payload); break;
                    case PacketType.TransactionManager: TransactionManager(message.Payload); break;
                    case PacketType.Attention: SendDone(TokenDone, DoneAttention, CurCmdOther, 0); break;
                    // Any other message type, bulk load among them, is refused here with error
                    // 50000, whereas SQL Server serves bulk load requests.
                    default: SendError(new StandInSqlException(50000, $"The stand-in does not support TDS message type {message.Type}.")); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or SocketException or ObjectDisposedException)
        {
            // The client went away.
        }
        catch (InvalidDataException e)
        {
            Log(e.Message);
        }
        catch (Exception e)
        {
            Log($"connection failed: {e}");
        }
        finally
        {
            try { _session?.Transaction?.Dispose(); } catch { /* the PostgreSQL connection may be broken already */ }
            _session?.Connection.Dispose();
            client.Dispose();
        }
    }

    // ---------------------------------------------------------------- PRELOGIN and LOGIN7

    /// <summary>Answers PRELOGIN: version 16.0, no encryption, no MARS.</summary>
    private bool PreLogin()
    {
        var message = _tds.ReadMessage();
        if (message == null) return false;
        if (message.Type != PacketType.PreLogin)
        {
            Log($"expected PRELOGIN, got packet type 0x{message.Type:X2}");
            return false;
        }
        // Options: token, big-endian offset, big-endian length; 0xFF ends the list. Only ENCRYPTION matters.
        var p = message.Payload;
        for (int i = 0; i + 4 < p.Length && p[i] != 0xFF; i += 5)
        {
            int offset = p[i + 1] << 8 | p[i + 2];
            if (p[i] == 1 && offset < p.Length && p[offset] is 1 or 3)
                Log("the client requires encryption, which the stand-in does not offer: connect with Encrypt=False");
        }
        (byte Token, byte[] Data)[] options =
        [
            (0, [16, 0, 0x07, 0xD0, 0, 0]), // VERSION 16.0.2000
            (1, [2]),                        // ENCRYPTION: ENCRYPT_NOT_SUP
            (2, [0]),                        // INSTOPT: instance name accepted
            (3, []),                         // THREADID
            (4, [0]),                        // MARS off
        ];
        var w = new TdsWriter();
        int dataOffset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.Byte(token);
            w.Byte((byte)(dataOffset >> 8)); w.Byte((byte)dataOffset);
            w.Byte(0); w.Byte((byte)data.Length);
            dataOffset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        _tds.WriteMessage(PacketType.TabularResult, w.Data);
        return true;
    }

    /// <summary>Reads LOGIN7 (any user and password are accepted), opens the PostgreSQL session and acknowledges.</summary>
    private bool Login()
    {
        var message = _tds.ReadMessage();
        if (message == null || message.Type != PacketType.Login7)
        {
            if (message != null) Log($"expected LOGIN7, got packet type 0x{message.Type:X2}");
            return false;
        }
        var r = new TdsReader(message.Payload);
        r.Position = 8;
        int packetSize = r.Int32();
        // Offset/length (in characters) pairs after the 36-byte fixed part.
        string Field(int at)
        {
            r.Position = at;
            int offset = r.UInt16(), length = r.UInt16();
            r.Position = offset;
            return r.Utf16(length);
        }
        string user = Field(40), app = Field(48), database = Field(68);
        if (database.Length == 0) database = "master";

        var w = new TdsWriter();
        try
        {
            var connection = dataSource.OpenConnection();
            _session = new SessionState { Connection = connection, Database = database, LoginDatabase = database };
            runner.OnLogin(_session);
        }
        catch (Exception e)
        {
            var (number, text) = MapError(e);
            Log($"login of {user} ({app}) to {database} refused: {text}");
            WriteMessageToken(w, TokenError, e is StandInSqlException ? number : 4060, 1, 14, text);
            WriteDone(w, TokenDone, DoneError, CurCmdOther, 0);
            _tds.WriteMessage(PacketType.TabularResult, w.Data);
            return false;
        }
        if (Trace) Log($"login of {user} ({app}) to {_session.Database}");

        int oldPacketSize = _tds.PacketSize;
        int newPacketSize = packetSize == 0 ? oldPacketSize : Math.Clamp(packetSize, 512, 32767);
        WriteEnvChange(w, EnvDatabase, _session.Database, "master");
        WriteMessageToken(w, TokenInfo, 5701, 2, 0, $"Changed database context to '{_session.Database}'.");
        WriteEnvChange(w, EnvLanguage, "us_english", "");
        WriteEnvChange(w, EnvPacketSize, newPacketSize.ToString(), oldPacketSize.ToString());
        int start = WriteTokenStart(w, TokenEnvChange);
        w.Byte(EnvCollation);
        w.Byte((byte)TdsType.Collation.Length); w.Bytes(TdsType.Collation);
        w.Byte(0);
        w.EndLength16(start);

        start = WriteTokenStart(w, TokenLoginAck);
        w.Byte(1);                       // interface: SQL_TSQL
        // TDS 7.4 is acknowledged whatever version the client's LOGIN7 asks for, whereas SQL
        // Server answers with a version the client can speak.
        w.Bytes([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
        w.BVarChar("Microsoft SQL Server");
        w.Bytes([16, 0, 0x07, 0xD0]);    // server version 16.0.2000
        w.EndLength16(start);
        WriteDone(w, TokenDone, 0, CurCmdOther, 0);
        _tds.WriteMessage(PacketType.TabularResult, w.Data);
        _tds.PacketSize = newPacketSize;
        return true;
    }

    /// <summary>The reset-connection bit of a pooled connection's next request: roll back, back to the login database.</summary>
    private void ResetConnection(bool keepTransaction)
    {
        var session = _session!;
        if (Trace) Log(keepTransaction ? "reset connection (keeping the transaction)" : "reset connection");
        if (!keepTransaction && session.Transaction != null)
        {
            try { session.Transaction.Rollback(); } catch (Exception e) { Log($"rollback on reset failed: {e.Message}"); }
            session.Transaction.Dispose();
            session.Transaction = null;
        }
        // Only the transaction and the current database are reset here, whereas SQL Server's
        // connection reset also clears other session state, such as temporary tables and SET
        // options.
        session.Database = session.LoginDatabase;
    }

    // ---------------------------------------------------------------- requests

    /// <summary>SQL_BATCH: ALL_HEADERS, then the batch text.</summary>
    private void SqlBatch(byte[] payload)
    {
        var r = new TdsReader(payload);
        SkipAllHeaders(r);
        Execute(r.RestAsUtf16(), [], rpc: false);
    }

    /// <summary>RPC: only sp_executesql (statement, declarations, then the declared parameters).</summary>
    private void Rpc(byte[] payload)
    {
        var r = new TdsReader(payload);
        SkipAllHeaders(r);
        int nameLength = r.UInt16();
        // 0xFFFF: a well-known procedure by id; 10 is sp_executesql.
        string procedure = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "") : r.Utf16(nameLength);
        r.UInt16(); // option flags
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !procedure.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            SendError(new StandInSqlException(2812, $"Could not find stored procedure '{procedure}'."), rpc: true);
            return;
        }
        string sql = "";
        var declared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parameters = new List<SqlParam>();
        try
        {
            for (int index = 0; r.Remaining > 0; index++)
            {
                byte next = r.Byte();
                r.Position--;
                if (next is 0x80 or 0xFE or 0xFF)
                    throw new StandInSqlException(50000, "The stand-in does not support batched RPC requests.");
                string name = r.BVarChar();
                r.Byte(); // status flags (by-ref, default value)
                object? value = TdsType.ReadValue(r, out string typeName);
                if (index == 0) sql = value as string ?? "";
                else if (index == 1)
                {
                    foreach (Match m in DeclarationRegex().Matches(value as string ?? ""))
                        declared[m.Groups[1].Value] = m.Groups[2].Value.ToLowerInvariant();
                }
                else parameters.Add(new SqlParam { Name = name, Value = value, SqlType = declared.GetValueOrDefault(name, typeName) });
            }
        }
        catch (Exception e)
        {
            SendError(e, rpc: true);
            return;
        }
        Execute(sql, parameters, rpc: true);
    }

    /// <summary>"@name type[(length)]" items of an sp_executesql declaration string.</summary>
    [GeneratedRegex(@"(@[\w@#$]+)\s+\[?(\w+)")]
    private static partial Regex DeclarationRegex();

    /// <summary>Runs a batch and sends its results, or the error it raised.</summary>
    private void Execute(string sql, IReadOnlyList<SqlParam> parameters, bool rpc)
    {
        var session = _session!;
        if (Trace)
            Log($"batch ({session.Database}): {sql}" + string.Concat(parameters.Select(p => $"\n    {p.Name} {p.SqlType} = {FormatValue(p.Value)}")));
        IReadOnlyList<BatchItem> items;
        try
        {
            items = runner.Run(session, sql, parameters);
        }
        catch (Exception e)
        {
            Log($"batch failed: {MapError(e).Message}\n    {sql}");
            SendError(e, rpc);
            return;
        }
        // A batch ends with DONE tokens; the statements of an RPC end with DONEINPROC, then RETURNSTATUS and DONEPROC.
        var w = new TdsWriter();
        byte doneToken = rpc ? TokenDoneInProc : TokenDone;
        for (int i = 0; i < items.Count; i++)
        {
            int more = rpc || i < items.Count - 1 ? DoneMore : 0;
            switch (items[i])
            {
                case ResultSet rs:
                    if (rs.Columns.Count > 0) TdsType.WriteResultSet(w, rs);
                    WriteDone(w, doneToken, more | DoneCount, CurCmdSelect, rs.Rows.Count);
                    break;
                case StatementDone done:
                    WriteDone(w, doneToken, more | (done.RowCount.HasValue ? DoneCount : 0), CurCmdOther, done.RowCount ?? 0);
                    break;
            }
        }
        if (rpc)
        {
            w.Byte(TokenReturnStatus);
            w.Int32(0);
            WriteDone(w, TokenDoneProc, 0, CurCmdOther, 0);
        }
        else if (items.Count == 0)
            WriteDone(w, TokenDone, 0, CurCmdOther, 0);
        _tds.WriteMessage(PacketType.TabularResult, w.Data);
    }

    /// <summary>Transaction-manager request: begin, commit or roll back the session's PostgreSQL transaction.</summary>
    private void TransactionManager(byte[] payload)
    {
        var r = new TdsReader(payload);
        SkipAllHeaders(r);
        int request = r.UInt16();
        var session = _session!;
        var w = new TdsWriter();
        try
        {
            switch (request)
            {
                case 5: // TM_BEGIN_XACT: isolation level, name
                    BeginTransaction(w, r.Byte());
                    break;
                case 7 or 8: // TM_COMMIT_XACT / TM_ROLLBACK_XACT: name, flags (0x01: begin a new transaction), [isolation, name]
                {
                    string name = r.BVarChar();
                    if (name.Length > 0) throw new StandInSqlException(50000, "The stand-in does not support savepoints.");
                    bool beginNew = r.Remaining > 0 && (r.Byte() & 0x01) != 0;
                    if (session.Transaction != null)
                    {
                        var tx = session.Transaction;
                        session.Transaction = null;
                        long id = _transactionId;
                        _transactionId = 0;
                        if (Trace) Log(request == 7 ? "commit" : "rollback");
                        try
                        {
                            if (request == 7) tx.Commit(); else tx.Rollback();
                        }
                        catch
                        {
                            // The transaction is gone either way: tell the client before the error.
                            WriteTransactionEnvChange(w, EnvRollbackTran, 0, id);
                            throw;
                        }
                        finally { tx.Dispose(); }
                        WriteTransactionEnvChange(w, request == 7 ? EnvCommitTran : EnvRollbackTran, 0, id);
                    }
                    if (beginNew) BeginTransaction(w, r.Remaining > 0 ? r.Byte() : (byte)0);
                    break;
                }
                case 9:
                    throw new StandInSqlException(50000, "The stand-in does not support savepoints.");
                default: // TM_GET_DTC_ADDRESS, TM_PROPAGATE_XACT, TM_PROMOTE_XACT
                    throw new StandInSqlException(8501, "The stand-in does not support distributed transactions: use one connection per TransactionScope.");
            }
        }
        catch (Exception e)
        {
            var (number, text) = MapError(e);
            Log($"transaction request {request} failed: {text}");
            WriteMessageToken(w, TokenError, number, 1, 16, text);
            WriteDone(w, TokenDone, DoneError, CurCmdOther, 0);
            _tds.WriteMessage(PacketType.TabularResult, w.Data);
            return;
        }
        WriteDone(w, TokenDone, 0, CurCmdOther, 0);
        _tds.WriteMessage(PacketType.TabularResult, w.Data);
    }

    private void BeginTransaction(TdsWriter w, byte isolation)
    {
        var session = _session!;
        if (session.Transaction != null) throw new StandInSqlException(50000, "The stand-in does not support nested transactions.");
        var level = isolation switch
        {
            1 => IsolationLevel.ReadUncommitted,
            3 => IsolationLevel.RepeatableRead,
            4 => IsolationLevel.Serializable,
            5 => IsolationLevel.Snapshot,
            _ => IsolationLevel.ReadCommitted,
        };
        if (Trace) Log($"begin transaction ({level})");
        session.Transaction = session.Connection.BeginTransaction(level);
        _transactionId = ++_lastTransactionId;
        WriteTransactionEnvChange(w, EnvBeginTran, _transactionId, 0);
    }

    // ---------------------------------------------------------------- tokens

    /// <summary>ALL_HEADERS (total length, then headers such as the transaction descriptor): skipped.</summary>
    private static void SkipAllHeaders(TdsReader r)
    {
        int start = r.Position;
        int total = r.Int32();
        r.Position = start + total;
    }

    private void SendDone(byte token, int status, int curCmd, long rowCount)
    {
        var w = new TdsWriter();
        WriteDone(w, token, status, curCmd, rowCount);
        _tds.WriteMessage(PacketType.TabularResult, w.Data);
    }

    /// <summary>Sends an ERROR token and the DONE (or DONEPROC) that ends the failed request.</summary>
    private void SendError(Exception e, bool rpc = false)
    {
        var (number, text) = MapError(e);
        var w = new TdsWriter();
        WriteMessageToken(w, TokenError, number, 1, 16, text);
        WriteDone(w, rpc ? TokenDoneProc : TokenDone, DoneError, CurCmdOther, 0);
        _tds.WriteMessage(PacketType.TabularResult, w.Data);
    }

    /// <summary>SQL Server's error number and message for an exception from the runner or from PostgreSQL.</summary>
    private static (int Number, string Message) MapError(Exception e)
    {
        if (e is StandInSqlException s) return (s.Number, s.Message);
        for (var x = e; x != null; x = x.InnerException)
        {
            if (x is PostgresException pg)
                return (pg.SqlState switch { "23505" => 2627, "23503" => 547, "40P01" => 1205, _ => 50000 }, pg.MessageText);
        }
        return (50000, e.Message);
    }

    private static void WriteDone(TdsWriter w, byte token, int status, int curCmd, long rowCount)
    {
        w.Byte(token);
        w.UInt16(status);
        w.UInt16(curCmd);
        w.Int64(rowCount);
    }

    /// <summary>ERROR or INFO: number, state, class, message, server, procedure, line.</summary>
    private static void WriteMessageToken(TdsWriter w, byte token, int number, byte state, byte severity, string message)
    {
        int start = WriteTokenStart(w, token);
        w.Int32(number);
        w.Byte(state);
        w.Byte(severity);
        w.UsVarChar(message.Length > 4000 ? message[..4000] : message);
        w.BVarChar(ServerName);
        // The procedure name is always empty and the line number is always 1, whereas SQL Server
        // reports where in the batch or procedure the error arose.
        w.BVarChar("");
        w.Int32(1);
        w.EndLength16(start);
    }

    private static void WriteEnvChange(TdsWriter w, byte type, string newValue, string oldValue)
    {
        int start = WriteTokenStart(w, TokenEnvChange);
        w.Byte(type);
        w.BVarChar(newValue);
        w.BVarChar(oldValue);
        w.EndLength16(start);
    }

    /// <summary>ENVCHANGE 8/9/10: the new and old 8-byte transaction descriptors (0: none).</summary>
    private static void WriteTransactionEnvChange(TdsWriter w, byte type, long newId, long oldId)
    {
        int start = WriteTokenStart(w, TokenEnvChange);
        w.Byte(type);
        foreach (long id in new[] { newId, oldId })
        {
            if (id == 0) { w.Byte(0); continue; }
            w.Byte(8);
            w.Int64(id);
        }
        w.EndLength16(start);
    }

    /// <summary>A token with a two-byte length; returns the mark for TdsWriter.EndLength16.</summary>
    private static int WriteTokenStart(TdsWriter w, byte token)
    {
        w.Byte(token);
        return w.BeginLength16();
    }

    private static string FormatValue(object? value) => value switch
    {
        null => "NULL",
        byte[] bytes => $"<{bytes.Length} bytes>",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF"),
        string s => $"N'{(s.Length > 200 ? s[..200] + "…" : s)}'",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private void Log(string text) => Console.Error.WriteLine($"[{spid}] {text}");
}
