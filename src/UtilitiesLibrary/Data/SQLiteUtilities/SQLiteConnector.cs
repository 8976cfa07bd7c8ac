using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace UtilitiesLibrary.Data.SQLiteUtilities
{
    public class SQLiteConnector : IDisposable
    {
        /// <summary>
        /// SQLite reads a negative cache_size as a size in KiB rather than in pages, so -(128 *
        /// 125) = -16000 asks for 16000 KiB of page cache per connection.
        /// </summary>
        private static readonly int CacheSize = -1 * (128 * 125);
        private static readonly int PageSize = 8192;
        /// <summary>
        /// Default command timeout in seconds, handed to the connection string builder.
        /// </summary>
        private static readonly int DefaultTimeout = 300;
        /// <summary>
        /// Process-wide flag, so that only the first constructed instance loads the native interop
        /// library.
        /// </summary>
        private static bool nativeAssemblyLoaded = false;
        private readonly string filename;
        /// <summary>
        /// Names of open savepoints, with the innermost on top. The stack is created on the first
        /// nested BeginTransaction and is empty while only the outer transaction is open.
        /// </summary>
        private Stack<string> transactionSavePoints;

        public int DateTimePrecision { get; set; } = 3;

        public string Filename { get { return filename; } }

        internal SQLiteConnection Connection { get; set; }

        internal SQLiteTransaction Transaction { get; set; }

        public int UserVersion { get { return GetScalar<int>("PRAGMA main.user_version;"); } set { Execute(string.Format("PRAGMA main.user_version={0};", value)); } }

        public bool BinaryGuid { get; set; }

        public DateTimeKind DateTimeKind { get; set; } = DateTimeKind.Utc;

        /// <summary>
        /// Folder searched for the x86/x64 interop library; when it is null, the folder of the
        /// executing assembly is used. Only the first constructor call reads it, so it has to be
        /// set before any connector is created.
        /// </summary>
        public static string ExtensionsDirectory { get; set; }

        public SQLiteConnector(string filename, SynchronizationModes syncMode = SynchronizationModes.Normal, bool readOnly = false, bool pooling = true)
        {
            this.filename = filename;

            if (!nativeAssemblyLoaded)
            {
                nativeAssemblyLoaded = true;

                // Example: with ExtensionsDirectory unset in a 64-bit process (IntPtr.Size is 8),
                // this gives <assembly folder>\x64\SQLite.Interop.dll.
                string file_path = Path.Combine(ExtensionsDirectory ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Path.Combine(IntPtr.Size > 4 ? "x64" : "x86", "SQLite.Interop.dll"));

                Extensions.LoadNativeAssembly(file_path);
            }

            // These settings fix ISO8601 text dates, UTC kind, serializable default isolation and
            // enforced foreign keys for every connection opened here; readOnly, pooling and
            // syncMode come from the caller.
            SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder()
            {
                DefaultTimeout = SQLiteConnector.DefaultTimeout,
                DataSource = filename,
                Version = 3,
                BinaryGUID = false,
                CacheSize = SQLiteConnector.CacheSize,
                PageSize = SQLiteConnector.PageSize,
                DateTimeFormat = SQLiteDateFormats.ISO8601,
                DateTimeKind = DateTimeKind.Utc,
                DefaultIsolationLevel = IsolationLevel.Serializable,
                JournalMode = SQLiteJournalModeEnum.Default,
                ForeignKeys = true,
                UseUTF16Encoding = false,
                Pooling = pooling,
                ReadOnly = readOnly,
                SyncMode = syncMode
            };

            Connection = new SQLiteConnection(csb.ConnectionString);
            Connection.Open();
            Connection.EnableExtensions(true);
            // This runs with no arguments, so GetCommand skips string.Format and the text is used
            // as written. query_only repeats the readOnly choice at the SQL level, so the
            // connection rejects writes.
            Execute(
                $"PRAGMA auto_vacuum = none;\r\n"
                + $"PRAGMA cache_size = {csb.CacheSize};\r\n"
                + $"PRAGMA encoding = \"UTF-8\";\r\n"
                + $"PRAGMA foreign_keys = ON;\r\n"
                + $"PRAGMA query_only = {(readOnly ? "on" : "off")};"
            );
        }

        /// <summary>
        /// Creates a new database file and sets up its header. Returns false when a non-empty file
        /// already exists or when any step throws; in that case the exception text is written to
        /// CreateDatabase.log beside the target file.
        /// </summary>
        public static bool CreateDatabase(string filename, int? pageSize = null, int applicationId = 0, SQLiteJournalModeEnum journalMode = SQLiteJournalModeEnum.Delete)
        {
            try
            {
                FileInfo file = new FileInfo(filename);
                // A zero-length file counts as absent, so an empty placeholder file is set up
                // rather than refused.
                if (file.Exists && file.Length > 0)
                {
                    return false;
                }

                SQLiteConnection.CreateFile(filename);

                // With pooling off, disposing this connector closes the file rather than keeping
                // the handle in a pool.
                using (SQLiteConnector db = new SQLiteConnector(filename, SynchronizationModes.Normal, false, false))
                {
                    bool isAlter = false;
                    // Setting user_version writes the header page, so the file is no longer empty.
                    // From this point a new page_size only takes effect after VACUUM.
                    db.UserVersion = 0;
                    db.Execute($"PRAGMA application_id = {applicationId};");

                    // The default argument is Delete, not Default, so a plain CreateDatabase(path)
                    // still sets the journal mode and runs VACUUM; only passing Default skips this
                    // step.
                    if (journalMode != SQLiteJournalModeEnum.Default)
                    {
                        db.Execute($"PRAGMA journal_mode = {journalMode.ToString()};");
                        isAlter = true;
                    }

                    if (pageSize != null)
                    {
                        db.Execute($"PRAGMA page_size = {pageSize.Value.ToString()};");
                        isAlter = true;
                    }

                    if (isAlter)
                    {
                        db.Execute("VACUUM");
                    }
                }
            }
            catch (Exception ex)
            {
                // WriteAllText replaces any earlier log. For a bare file name, GetDirectoryName
                // returns an empty string, so the log lands in the current directory.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(filename), "CreateDatabase.log"), string.Format("{0}\tException: {1}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ex.ToString()));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Attaches another database file under alias and returns true. Returns false when the
        /// alias is not made only of ASCII letters and digits, when the file is missing, or when
        /// the alias is already in use.
        /// </summary>
        public bool AttachDatabase(String filename, String alias)
        {
            // The alias is placed into the SQL unquoted, so only letters and digits are accepted;
            // "my_db" is rejected because of the underscore.
            if (alias == null || !new Regex("^[a-zA-Z0-9]+$").IsMatch(alias))
            {
                return false;
            }

            if (!File.Exists(filename))
            {
                return false;
            }

            // Column 1 of database_list is the schema name. The comparison ignores case, so "MAIN"
            // clashes with the main database, which is always listed.
            Table table = Select("PRAGMA database_list;");
            if (table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    String col = table.Rows[i][1] as String;
                    if (alias.Equals(col, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            // Single quotes in the path are doubled for the SQL string literal, so a'b.db becomes
            // 'a''b.db'.
            Execute($"ATTACH DATABASE '{filename.Replace("'", "''")}' AS {alias};");
            return true;
        }

        public bool DetachDatabase(String alias)
        {
            if (alias == null || !new Regex("^[a-zA-Z0-9]+$").IsMatch(alias))
            {
                return false;
            }

            // The alias is not checked against the attached list. Detaching an unknown name makes
            // SQLite raise an error, which arrives as an exception rather than as false.
            Execute($"DETACH DATABASE {alias};");
            return true;
        }

        /// <summary>
        /// Compacts the database. Returns false while a transaction is open, because SQLite cannot
        /// run VACUUM inside one.
        /// </summary>
        public bool Vacuum()
        {
            if (Transaction != null)
            {
                return false;
            }

            // In WAL mode the log is checkpointed and truncated first, so pages still held in the
            // WAL reach the main file before it is rebuilt.
            if (GetScalar<string>("PRAGMA journal_mode;").ToLower() == "wal")
            {
                Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            }

            Execute("VACUUM;");

            return true;
        }

        /// <summary>
        /// The first call opens a real transaction with the given isolation level. Each nested call
        /// creates a savepoint instead and ignores isolationLevel.
        /// </summary>
        public void BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.Serializable)
        {
            if (Transaction != null)
            {
                if (transactionSavePoints == null)
                {
                    transactionSavePoints = new Stack<string>();
                }

                // Savepoint names follow the stack depth: the first nested call gives SP_1 and the
                // second gives SP_2. Once SP_2 has been ended, the next nested call reuses the
                // name SP_2.
                string trSP = String.Format("SP_{0}", transactionSavePoints.Count + 1);
                transactionSavePoints.Push(trSP);
                Execute("SAVEPOINT " + trSP);
            }
            else
            {
                Transaction = Connection.BeginTransaction(isolationLevel);
            }
        }

        /// <summary>
        /// Ends the innermost level. While savepoints are open, commit releases the top savepoint
        /// and rollback rolls back to it. Only when none are left does it commit or roll back the
        /// real transaction and clear Transaction. Throws when nothing is open.
        /// </summary>
        public void EndTransaction(bool commit)
        {
            if (Transaction == null)
            {
                throw new Exception("No transaction init");
            }

            if (commit)
            {
                if (transactionSavePoints != null && transactionSavePoints.Count > 0)
                {
                    string trSP = transactionSavePoints.Pop();
                    Execute("RELEASE SAVEPOINT " + trSP);
                }
                else
                {
                    Transaction.Commit();
                    // Clearing Transaction lets the next BeginTransaction start a new real
                    // transaction and lets Vacuum run again.
                    Transaction.Dispose();
                    Transaction = null;
                }
            }
            else
            {
                if (transactionSavePoints != null && transactionSavePoints.Count > 0)
                {
                    string trSP = transactionSavePoints.Pop();
                    Execute("ROLLBACK TRANSACTION TO SAVEPOINT " + trSP);
                }
                else
                {
                    Transaction.Rollback();
                    Transaction.Dispose();
                    Transaction = null;
                }
            }
        }

        /// <summary>
        /// Exequte sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="query">String for execution, and string pattern for format arguments({0},{1},{2},... and @p0,@p1,@p2) - be aware that IN clausule cannot be parametrized</param>
        /// <param name="args">List of non string arguments passed to parameters in prequery string</param>
        /// <returns>Table Updated</returns>
        public Table Select(string query, params object[] args)
        {
            // Example: Select("SELECT * FROM t WHERE id = {0}", 7) runs "SELECT * FROM t WHERE id
            // = @p0" with @p0 bound to 7.
            Query cmd = GetCommand(query, args);
            return Select(cmd);
        }

        /// <summary>
        /// Exequte sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="query">String for execution, and string pattern for format arguments({0},{1},{2},... and @p0,@p1,@p2) - be aware that IN clausule cannot be parametrized</param>
        /// <param name="args">List of non string arguments passed to parameters in prequery string</param>
        /// <returns>Table Updated</returns>
        public async Task<Table> SelectAsync(string query, params object[] args)
        {
            Query cmd = GetCommand(query, args);
            return await SelectAsync(cmd);
        }

        /// <summary>
        /// Execute sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="query">String for execution, and string pattern for format arguments({0},{1},{2},... and @p0,@p1,@p2) - be aware that IN clausule cannot be parametrized</param>
        /// <param name="args">List of non string arguments passed to parameters in prequery string</param>
        /// <returns>TableRow Updated</returns>
        public TableRow SelectRow(string query, params object[] args)
        {
            return SelectRow(GetCommand(query, args));
        }

        /// <summary>
        /// Execute sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="query">String for execution, and string pattern for format arguments({0},{1},{2},... and @p0,@p1,@p2) - be aware that IN clausule cannot be parametrized</param>
        /// <param name="args">List of non string arguments passed to parameters in prequery string</param>
        /// <returns>TableRow Updated</returns>
        public async Task<TableRow> SelectRowAsync(string query, params object[] args)
        {
            return await SelectRowAsync(GetCommand(query, args));
        }

        /// <summary>
        /// Execute sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <returns>TableRow Updated</returns>
        public TableRow SelectRow(Query command)
        {
            Table result = Select(command);
            // All matching rows are still read into memory before the first one is taken; an empty
            // result gives null.
            if (result != null && result.Rows.Count > 0) return result.Rows[0];
            return null;
        }

        /// <summary>
        /// Execute sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <returns>TableRow Updated</returns>
        public async Task<TableRow> SelectRowAsync(Query command)
        {
            // Reading Result on a faulted task throws an AggregateException, so query errors
            // arrive wrapped in one.
            return await SelectAsync(command).ContinueWith((dataTable) =>
            {
                if (dataTable.Result != null && dataTable.Result.Rows.Count > 0) return dataTable.Result.Rows[0];
                return null;
            });
        }

        /// <summary>
        /// Execute sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <returns>Table Updated</returns>
        public Table Select(Query command)
        {
            // Every row is copied into the Table before the command and reader are disposed, so
            // the result stays usable after the call.
            using (SQLiteCommand query = command.GetCommand(this))
            {
                using (SQLiteDataReader reader = query.ExecuteReader())
                {
                    return ReadTable(reader);
                }
            }
        }

        /// <summary>
        /// Execute sql Select comand suitable with dataset adapter
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <returns>Table Updated</returns>
        public async Task<Table> SelectAsync(Query command)
        {
            // The await sits inside the using block, so the command is disposed only after the
            // reader has been read fully into a Table.
            using (SQLiteCommand query = command.GetCommand(this))
            {
                return await query.ExecuteReaderAsync().ContinueWith((reader) =>
                {
                    return ReadTable((SQLiteDataReader)reader.Result);
                });
            }
        }

        /// <summary>
        /// Copies a reader's whole result into a Table in three steps: columns from the reader's
        /// metadata, then one converter per column chosen once from its declared type name, then
        /// every row. Disposes the reader when done.
        /// </summary>
        private Table ReadTable(SQLiteDataReader reader)
        {
            using (reader)
            {
                Table table = new Table();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    Type type = reader.GetFieldType(i);
                    string dataTypeName = reader.GetDataTypeName(i);
                    table.Columns.Add(new TableColumn(i, name, type, dataTypeName));
                }

                if (reader.HasRows)
                {
                    Func<SQLiteDataReader, object>[] converterList = new Func<SQLiteDataReader, object>[table.Columns.Count];
                    foreach (TableColumn column in table.Columns)
                    {
                        // Prefix checks catch sized forms, so VARCHAR(40) and CHARACTER(10) both
                        // match, while NVARCHAR falls through to GetValue. The date, boolean and
                        // GUID names must match exactly.
                        if (column.SQLiteType.StartsWith("CHAR") || column.SQLiteType.StartsWith("TEXT") || column.SQLiteType.StartsWith("VARCHAR"))
                        {
                            // Each lambda captures its own column, because foreach gives a fresh
                            // loop variable on each iteration.
                            converterList[column.Index] = (SQLiteDataReader r) => r.GetString(column.Index);
                        }
                        else if (column.SQLiteType == "DATE" || column.SQLiteType == "DATETIME")
                        {
                            // The ticks are kept and only the Kind is replaced with the
                            // connector's DateTimeKind, so no time-zone conversion happens: a
                            // stored 12:00 stays 12:00.
                            converterList[column.Index] = (SQLiteDataReader r) => new System.DateTime(r.GetDateTime(column.Index).Ticks, DateTimeKind);
                        }
                        else if (column.SQLiteType == "BOOLEAN" || column.SQLiteType == "BOOL" || column.SQLiteType == "BIT")
                        {
                            converterList[column.Index] = (SQLiteDataReader r) => r.GetBoolean(column.Index);
                        }
                        else if (column.SQLiteType == "GUID" || column.SQLiteType == "UUID" || column.SQLiteType == "UNIQUEIDENTIFIER")
                        {
                            // GUID columns may hold text or blobs, and both are turned into a
                            // Guid; any other storage is returned as read. A blob that is not 16
                            // bytes long makes the Guid constructor throw.
                            converterList[column.Index] = (SQLiteDataReader r) => {
                                object value = r.GetValue(column.Index);
                                if (value is String)
                                {
                                    value = new Guid(value as string);
                                }
                                else if (value is byte[])
                                {
                                    value = new Guid(value as byte[]);
                                }
                                return value;
                            };
                        }
                        else
                        {
                            converterList[column.Index] = (SQLiteDataReader r) => r.GetValue(column.Index);
                        }
                    }

                    while (reader.Read())
                    {
                        TableRow row = new TableRow(table);
                        foreach (TableColumn column in table.Columns)
                        {
                            // NULL cells are skipped and stay null in the row, so converters never
                            // receive DBNull.
                            if (!reader.IsDBNull(column.Index))
                            {
                                row[column.Index] = converterList[column.Index].Invoke(reader);
                            }
                        }
                        table.Rows.Add(row);
                    }
                }

                return table;
            }
        }

        public Query GetCommand()
        {
            return new Query(this);
        }

        public Query GetCommand(string query, params object[] args)
        {
            Query command = GetCommand();
            if (args != null && args.Length > 0)
            {
                string[] parameterNames = new string[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    string p = "@p" + i.ToString();
                    parameterNames[i] = p;
                    command.AddParameter(p, args[i]);
                }

                // Example: "a = {0} AND b = {1}" with two args becomes "a = @p0 AND b = @p1". A
                // {2} with only two args makes string.Format throw a FormatException.
                query = string.Format(query, parameterNames);
            }

            command.SQL = query;
            return command;
        }

        public object GetScalar(string query, params object[] args)
        {
            return GetScalar(GetCommand(query, args));
        }

        /// <summary>
        /// A NULL value and an empty result both give default(T), for example 0 for int; any other
        /// value goes through ValueConverter.
        /// </summary>
        public T GetScalar<T>(string query, params object[] args)
        {
            object result = GetScalar(query, args);
            if (result == null) return default(T);
            return ValueConverter.ChangeType<T>(result);
        }

        public async Task<T> GetScalarAsync<T>(string query, params object[] args)
        {
            Query cmd = GetCommand(query, args);
            return await this.GetScalarAsync<T>(cmd).ContinueWith<T>(result => 
            {
                if (result.Result == null) return default(T);
                return ValueConverter.ChangeType<T>(result.Result);
            });
        }

        public object GetScalar(Query command)
        {
            using (SQLiteCommand dbCmd = command.GetCommand(this))
            {
                // ExecuteScalar returns null for an empty result and DBNull for a NULL value; this
                // method returns null in both cases.
                object o = dbCmd.ExecuteScalar();
                if (o == DBNull.Value)
                {
                    return null;
                }

                return o;
            }
        }

        public async Task<object> GetScalarAsync(Query command)
        { 
            using (SQLiteCommand dbCmd = command.GetCommand(this))
            {
                // Uses the same DBNull-to-null mapping as GetScalar, applied once the asynchronous
                // call has finished. The command stays alive until then because the await is
                // inside the using block.
                return await dbCmd.ExecuteScalarAsync().ContinueWith<object>(task => {
                    if (task.Result == DBNull.Value)
                    {
                        return null;
                    }

                    return task.Result;
                });
            }
        }

        public T GetScalar<T>(Query command)
        {
            object result = GetScalar(command);
            if (result == null)
                return default(T);

            return ValueConverter.ChangeType<T>(result);
        }

        public async Task<T> GetScalarAsync<T>(Query command)
        {
            return await GetScalarAsync(command).ContinueWith<T>(task => {
                if (task.Result == null)
                    return default(T);

                return ValueConverter.ChangeType<T>(task.Result);
            });
        }

        public int GetCount(string table, string condition, params object[] args)
        {
            if (string.IsNullOrEmpty(condition))
            {
                return GetCount(GetCommand(string.Format("SELECT * FROM {0}", table)));
            }
            else
            {
                return GetCount(GetCommand(string.Format("SELECT * FROM {0} WHERE {1}", table, condition), args));
            }
        }

        public async Task<int> GetCountAsync(string table, string condition, params object[] args)
        {
            if (string.IsNullOrEmpty(condition))
            {
                return await GetCountAsync(GetCommand(string.Format("SELECT * FROM {0}", table)));
            }
            else
            {
                return await GetCountAsync(GetCommand(string.Format("SELECT * FROM {0} WHERE {1}", table, condition), args));
            }
        }

        /// <summary>
        /// Gets row count
        /// </summary>
        /// <param name="command">Command</param>
        /// <returns>Number of rows</returns>
        public int GetCount(Query command)
        {
            // The command is cloned so that the caller's Query keeps its own SQL. Because that SQL
            // is placed inside a subquery, it must not end with a semicolon.
            Query clone = command.Clone() as Query;
            clone.SQL = "SELECT COUNT(*) FROM (" + command.SQL + ") TCount";
            return Convert.ToInt32(this.GetScalar(clone));
        }

        /// <summary>
        /// Gets row count
        /// </summary>
        /// <param name="command">Command</param>
        /// <returns>Number of rows</returns>
        public async Task<int> GetCountAsync(Query command)
        {
            Query clone = command.Clone() as Query;
            clone.SQL = "SELECT COUNT(*) FROM (" + command.SQL + ") TCount";
            return await this.GetScalarAsync<int>(clone);
        }

        /// <summary>
        /// Exequte sql command
        /// </summary>
        /// <param name="query">String for execution, and string pattern for format arguments({0},{1},{2},... and @p0,@p1,@p2) - be aware that IN clausule cannot be parametrized</param>
        /// <param name="args">List of non string arguments passed to parameters in prequery string</param>
        /// <returns>Number of rows affected</returns>
        public int Execute(string query, params object[] args)
        {
            return Execute(GetCommand(query, args));
        }

        /// <summary>
        /// Exequte sql command
        /// </summary>
        /// <param name="query">String for execution, and string pattern for format arguments({0},{1},{2},... and @p0,@p1,@p2) - be aware that IN clausule cannot be parametrized</param>
        /// <param name="args">List of non string arguments passed to parameters in prequery string</param>
        /// <returns>Number of rows affected</returns>
        public async Task<int> ExecuteAsync(string query, params object[] args)
        {
            return await ExecuteAsync(GetCommand(query, args));
        }

        /// <summary>
        /// Exequte sql command
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <returns>Number of rows affected</returns>
        public int Execute(Query command)
        {
            using (SQLiteCommand query = command.GetCommand(this))
            {
                return query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Exequte sql command
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <returns>Number of rows affected</returns>
        public async Task<int> ExecuteAsync(Query command)
        {
            using (SQLiteCommand query = command.GetCommand(this))
            {
                return await query.ExecuteNonQueryAsync();
            }
        }

        public bool Exists(string query, params object[] args)
        {
            Query cmd = GetCommand(query, args);
            return Exists(cmd);
        }

        public async Task<bool> ExistsAsync(string query, params object[] args)
        {
            Query cmd = GetCommand(query, args);
            return await ExistsAsync(cmd);
        }

        /// <summary>
        /// SELECT EXISTS(...) yields 1 or 0, so this returns true when the inner query returns at
        /// least one row. As with GetCount, the inner SQL must not end with a semicolon.
        /// </summary>
        public bool Exists(Query command)
        {
            Query cmd = (Query)command.Clone();
            cmd.SQL = "SELECT EXISTS(" + command.SQL + ");";
            return GetScalar<int>(cmd) == 1;
        }

        public async Task<bool> ExistsAsync(Query command)
        {
            Query cmd = (Query)command.Clone();
            cmd.SQL = "SELECT EXISTS(" + command.SQL + ");";
            return await GetScalarAsync<int>(cmd) == 1;
        }

        /// <summary>
        /// Opens an incremental blob handle on one row's column, or returns null when the row is
        /// missing or the column is NULL. With allocate set, the column is first filled with that
        /// many zero bytes, because an incremental handle cannot change a blob's size. The caller
        /// must close the returned blob.
        /// </summary>
        public System.Data.SQLite.SQLiteBlob GetSQLiteBlob(string tableName, string blobColumnName, string pkName, long pkValue, bool readOnly, long? allocate = null)
        {
            if (allocate != null)
            {
                // pkValue is a long, so it is appended as a plain number. Table and column names
                // are wrapped in double quotes as SQL identifiers.
                Execute(string.Format("UPDATE \"{1}\" SET \"{0}\" = zeroblob({3}) WHERE \"{2}\" = " + pkValue.ToString(), blobColumnName, tableName, pkName, allocate.Value));
            }

            // KeyInfo makes the reader expose the row's key, which SQLiteBlob.Create needs to open
            // the blob; SingleRow stops after the first match.
            using (var cmd = new SQLiteCommand(string.Format("SELECT \"{0}\" FROM \"{1}\" WHERE \"{0}\" IS NOT NULL AND \"{2}\" = " + pkValue.ToString(), blobColumnName, tableName, pkName), Connection, Transaction))
            using (var rowReader = cmd.ExecuteReader(CommandBehavior.SingleRow | CommandBehavior.KeyInfo))
            {
                if (rowReader.HasRows && rowReader.Read())
                {
                    return System.Data.SQLite.SQLiteBlob.Create(rowReader, 0, readOnly);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one blob to filename and creates any missing folders. When there is no row or the
        /// value is NULL, it deletes any existing file at filename and returns false.
        /// </summary>
        public bool ExportBlob(string filename, string tableName, string blobColumnName, string pkName, long pkValue)
        {
            System.Data.SQLite.SQLiteBlob blob = this.GetSQLiteBlob(tableName, blobColumnName, pkName, pkValue, readOnly: true);

            try
            {
                if (blob != null)
                {
                    var dir = Path.GetDirectoryName(filename);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    using (FileStream file = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[0x4000];
                        int blobSize = blob.GetCount();
                        // Copies in 16 KiB blocks, using the file position as the blob offset; a
                        // 40000-byte blob is written as 16384, 16384 and 7232 bytes.
                        while (file.Position < blobSize)
                        {
                            int blockSize = Math.Min(buffer.Length, (int)(blobSize - file.Position));
                            blob.Read(buffer, blockSize, (int)file.Position);
                            file.Write(buffer, 0, blockSize);
                        }
                    }

                    return true;
                }
                else
                {
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }

                    return false;
                }
            }
            finally
            {
                // The blob handle is closed whether the copy succeeds or throws.
                if (blob != null)
                    blob.Close();
            }
        }

        public bool ImportBlob(string filename, string tableName, string blobColumnName, string pkName, long pkValue)
        {
            if (File.Exists(filename))
            {
                using (FileStream file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return ImportBlob(file, tableName, blobColumnName, pkName, pkValue);
                }
            }
            else
            {
                return false;
            }
        }

        public bool ImportBlob(Stream stream, string tableName, string blobColumnName, string pkName, long pkValue)
        {
            if (stream != null)
            {
                // The blob is sized to stream.Length before any data is written, so the stream
                // must report its length. Each byte lands at the same offset it has in the stream.
                System.Data.SQLite.SQLiteBlob blob = this.GetSQLiteBlob(tableName, blobColumnName, pkName, pkValue, readOnly: false, stream.Length);

                try
                {
                    return ImportBlob(stream, blob);
                }
                finally
                {
                    if (blob != null)
                        blob.Close();
                }
            }

            return false;
        }

        public bool ImportBlob(Stream file, System.Data.SQLite.SQLiteBlob blob)
        {
            if (file == null || blob == null)
            {
                return false;
            }
 
            // Each block is written at the stream position it was read from, so the data keeps its
            // stream offsets. Reading from offset 100 onward leaves blob bytes 0 to 99 untouched.
            byte[] buffer = new byte[0x4000];
            int bytesRead = 0;

            do
            {
                int start = (int)file.Position;
                bytesRead = file.Read(buffer, 0, buffer.Length);

                if (bytesRead > 0)
                {
                    blob.Write(buffer, bytesRead, start);
                }
            }
            while (bytesRead > 0);

            return true;
        }

        /// <summary>
        /// last_insert_rowid belongs to the connection, so this reports the latest insert made
        /// through this connector's connection.
        /// </summary>
        public long GetLastInsertId()
        {
            return Convert.ToInt64(this.GetScalar("SELECT last_insert_rowid()"));
        }

        /// <summary>
        /// Rolls back every open level before closing. With one savepoint open, the loop runs
        /// twice: first rolling back to SP_1, then rolling back the real transaction. A second call
        /// finds Connection null and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Connection != null)
            {
                while (Transaction != null)
                {
                    this.EndTransaction(commit: false);
                }

                Connection.Close();
                Connection.Dispose();
                Connection = null;
            }
        }
    }
}
