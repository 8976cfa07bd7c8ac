/*
 * Keeps a rolling SQLite log in a single file, Name plus Extension under Path, trimmed to about
 * KeepRows recent rows. Add enqueues entries, and the queue is told it can flush only once Name is
 * non-empty. Its batches go to the private Flush, which inserts them in one transaction with a
 * reused parameterized command and calls AutoDeleteRows at intervals. ListLog reads the file back
 * in insertion order. Dispose disposes the queue and clears every SQLite connection pool in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using UtilitiesLibrary.Data.SQLiteUtilities;

namespace Dornebex.LogUtility
{
	public class LogUserWriter : IDisposable
	{
		public class LogData
		{
			public DateTime CreatedAt { get; set; }
			public string Type { get; set; }
			public string Log { get; set; }
			public string Source { get; set; }
		}

		private string path;
		public string Path
		{
			get
			{
				return path;
			}
			set
			{
				path = value;
				directoryChecked = false;
			}
		}

		public string Name { get; set; }

		public string Extension { get; set; }

		public int KeepRows { get; set; }

		/// <summary>
		/// Number of inserts between trims. NextClean counts down from it and starts at zero, so
		/// the first insert trims at once; a value of zero or less makes every insert trim.
		/// </summary>
		public int AutoDeleteRowsEach { get; set; } = 100;
		private int NextClean { get; set; } = 0;

		private bool directoryChecked = false;

		private static readonly object locker = new object();

		private ThreadQueue<LogData> taskQueue;

		public LogUserWriter()
		{
			Path = "." + System.IO.Path.DirectorySeparatorChar + "Logs";
			// An empty Name keeps CanFlush false, so the queue does not flush until a caller sets
			// Name.
			Name = "";
			Extension = ".log";
			KeepRows = 1000;

			taskQueue = new ThreadQueue<LogData>(500);
			taskQueue.CanFlush = () =>
			{
				return !string.IsNullOrEmpty(this.Name);
			};
			taskQueue.OnFlush = (l) => { Flush(l); };
		}

		private void Flush(IEnumerable<LogData> list)
		{
			string filename = string.Empty;

			SQLiteConnector db = null;

			try
			{
				Query command = null;

				foreach (var data in list)
				{
					// The filename does not depend on the entry, so normally only the first entry
					// opens a connector; a new one opens only if Name or Path change mid-batch.
					String new_filename = GetFilename();
					if (filename != new_filename)
					{
						//Gera uma nova conexão - com o nome do banco para o lote de Logs ou o que estiver no lote
						filename = new_filename;

						if (db != null)
						{
							db.EndTransaction(true);
							db.Dispose();
						}

						db = GetDatabase(filename);
						db.Execute("PRAGMA synchronous = NORMAL;");

						//Transação de acordo com o arquivo
						db.BeginTransaction(IsolationLevel.Serializable);
					}

					// The command is built once per batch and bound to the current connector on
					// each execute through GetCommand(db).
					if (command == null)
						command = db.GetCommand("INSERT INTO Logs(CreatedAt, Source, Log, Type) VALUES(@pCreatedAt, @pSource, @pLog, @pType)");

					command["@pCreatedAt"] = data.CreatedAt;
					command["@pSource"] = data.Source;
					command["@pLog"] = data.Log;
					command["@pType"] = data.Type;

					command.GetCommand(db).ExecuteNonQuery();

					// With AutoDeleteRowsEach at 100, trimming runs on the first insert and then
					// on every 100th, inside the same transaction as the inserts.
					NextClean--;
					if (NextClean <= 0)
					{
						NextClean = AutoDeleteRowsEach;
						AutoDeleteRows(db);
					}
				}
			}
			finally
			{
				//Call EndTransaction only from this Flush - Not from a previous transaction
				if (db != null)
				{
					db.EndTransaction(true);
					db.Dispose();
				}
			}
		}

		public string GetFilename()
		{
			string filename = string.Empty;

			filename = string.Format("{0}{1}", Name, Extension);

			return System.IO.Path.Combine(Path, filename);
		}

		/// <summary>
		/// Gets a logging database
		/// </summary>
		internal SQLiteConnector GetDatabase(string filename)
		{
			// Unlike the other writers, this calls CreateDatabase on every call, but
			// CreateDatabase builds tables only when the file does not exist yet.
			lock (locker)
			{
				if (!directoryChecked)
				{
					directoryChecked = true;

					// Checar se constrói os diretórios
					string dir = System.IO.Path.GetDirectoryName(filename);

					if (!Directory.Exists(dir))
						Directory.CreateDirectory(dir);
				}

				CreateDatabase(filename);

				var result = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Normal, false, true);

				result.DateTimePrecision = 3;
				result.DateTimeKind = System.DateTimeKind.Utc;

				return result;
			}
		}

		/// <summary>
		/// Cria o banco de dados de log
		/// </summary>
		private void CreateDatabase(string filename)
		{
			lock (locker)
			{
				if (!File.Exists(filename))
				{
					//Cria Arquivo
					SQLiteConnector.CreateDatabase(filename, null, 0, System.Data.SQLite.SQLiteJournalModeEnum.Delete);

					using (SQLiteConnector db = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Normal, false, true))
					{
						db.DateTimePrecision = 3;
						db.DateTimeKind = System.DateTimeKind.Utc;

						// Cria Tabela Logs
						db.Execute(@"CREATE TABLE IF NOT EXISTS Logs (
									Id        INTEGER  PRIMARY KEY AUTOINCREMENT
													   NOT NULL,
									CreatedAt DATETIME NOT NULL,
									Source    TEXT,
									Log       TEXT,
									Type      TEXT
								);");

						db.Execute(@"CREATE INDEX IF NOT EXISTS IX_Logs_CreatedAt ON Logs(CreatedAt COLLATE BINARY)");
					}
				}
			}
		}

		private void AutoDeleteRows(SQLiteConnector db)
		{
			// sqlite_sequence holds the highest Id that AUTOINCREMENT has issued for Logs, even
			// after deletes; with no row yet the value is taken as 0.
			long lastId = db.GetScalar<long?>("SELECT seq FROM sqlite_sequence WHERE name = 'Logs'") ?? 0;

			// Example: with the sequence at 1500 and KeepRows 1000, rows with Id below 500 are
			// deleted, leaving Ids 500 to 1500; at sequence 0 the bound is -1000 and nothing is
			// deleted.
			db.Execute("DELETE FROM Logs WHERE Id < {0}", lastId - KeepRows);
		}

		public void Add(DateTime date, string source, string log, string type)
		{
			this.taskQueue.Enqueue(new LogData { CreatedAt = date, Source = source, Log = log, Type = type });
		}

		public void Flush()
		{
			this.taskQueue.Flush();
		}

		public void Dispose()
		{
			taskQueue.Dispose();

			// Clears the connection pools of all SQLite connections in the process, not only this
			// writer's file.
			SQLiteConnection.ClearAllPools();

			GC.Collect();
		}

		public IEnumerable<LogData> ListLog()
		{
			// As an iterator, this opens the connector only when enumeration starts and disposes
			// it when enumeration ends or the enumerator is disposed; rows come oldest first and
			// CreatedAt is converted to local time.
			using (SQLiteConnector db = GetDatabase(GetFilename()))
			{
				var data = db.Select("SELECT CreatedAt, Source, Type, Log FROM Logs ORDER BY Id ASC");

				foreach (var row in data.Rows)
				{
					yield return new LogData
					{
						CreatedAt = row.Get("CreatedAt", DateTime.MinValue).ToLocalTime(),
						Source = row.Get("Source", (string)null),
						Type = row.Get("Type", (string)null),
						Log = row.Get("Log", (string)null)
					};
				}
			}
		}
	}
}
