/*
 * Buffers error log entries in a queue and writes them to one SQLite file built from Path, Name
 * and Extension. Add formats the message and enqueues a LogData, and the queue hands batches to
 * the private Flush. Flush gets a connector from GetDatabase and inserts each entry inside one
 * transaction. GetDatabase makes the directory once per Path value and the Logs table once per
 * filename, and keeps the connector in db for reuse while its connection is not closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using UtilitiesLibrary.Data.SQLiteUtilities;

namespace Dornebex.LogUtility
{
	public class LogErrorWriter
	{
		public class LogData
		{
			public DateTime CreatedAt { get; set; }
			public LogType Type { get; set; }
			public string Log { get; set; }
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
				// Resetting the flag makes the next GetDatabase check for, and create, the
				// directory of the new Path.
				directoryChecked = false;
			}
		}

		public string Name { get; set; }

		public string Extension { get; set; }

		/// <summary>
		/// Holds the last filename whose schema CreateDatabase ensured, so the CREATE statements
		/// run again only when the filename changes.
		/// </summary>
		private string CheckDBTables { get; set; }

		private bool directoryChecked = false;

		private static readonly object locker = new object();

		private string dbFilename;
		private SQLiteConnector db;

		private ThreadQueue<LogData> taskQueue;
		public LogErrorWriter()
		{
			Path = "." + System.IO.Path.DirectorySeparatorChar;
			Name = "Log";
			Extension = ".log";

			taskQueue = new ThreadQueue<LogData>(1000);
			taskQueue.OnFlush = (l) => { Flush(l); };
			taskQueue.OnMaintenanceTask = () => { MaintenanceTask(); };
		}

		private void MaintenanceTask()
		{
		}

		private void Flush(IEnumerable<LogData> list)
		{
			SQLiteConnector db = GetDatabase();

			db.Execute("PRAGMA synchronous = OFF;");

			db.BeginTransaction(IsolationLevel.Serializable);
			try
			{
				foreach (var data in list)
				{

					// CreatedAt is stored as text in a fixed yyyy-MM-dd HH:mm:ss.fff form with a
					// literal Z appended, whatever the value's Kind, so the BINARY-collated index
					// orders rows by time.
					db.Execute(@"INSERT INTO Logs(CreatedAt, Type, Log) 
							VALUES({0}, {1}, {2})"
						, data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'")
						, data.Type.ToString()
						, data.Log
						);
				}
			}
			finally
			{
				//Call EndTransaction only from this Flush - Not from a previous transaction
				if (db != null)
				{
					// Runs even when an insert throws, so the transaction is still ended and the
					// connector disposed, while the remaining entries of the batch are not
					// written.
					db.EndTransaction(true);
					db.Dispose();
				}
			}
		}

		public string GetFilename()
		{
			return System.IO.Path.Combine(Path, Name + Extension);
		}

		/// <summary>
		/// Gets a logging database
		/// </summary>
		internal SQLiteConnector GetDatabase()
		{
			// Returns the cached connector while its connection is open; otherwise a new one is
			// built below and stored in db.
			if (db != null && db.Connection != null && db.Connection.State != System.Data.ConnectionState.Closed)
				return db;

			string filename = GetFilename();

			if (!directoryChecked)
			{
				directoryChecked = true;

				// Checar se constrói os diretórios
				string dir = System.IO.Path.GetDirectoryName(filename);

				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
			}

			if (CheckDBTables != filename)
			{
				CreateDatabase(filename);
			}

			dbFilename = filename;

			//Create connection and return. The connection will be the same while the filename is the same
			db = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Off, false, true);

			return db;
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
					//Create File
					SQLiteConnector.CreateDatabase(filename, 65536, 0, System.Data.SQLite.SQLiteJournalModeEnum.Delete);
				}

				using (SQLiteConnector db = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Off, false, true))
				{
					// Create Table Logs
					db.Execute(@"CREATE TABLE IF NOT EXISTS Logs (
									Id        INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
									CreatedAt DATETIME NOT NULL,
									Type      TEXT,
									Log       TEXT
								);");

					db.Execute(@"CREATE INDEX IF NOT EXISTS IX_Logs_CreatedAt ON Logs(CreatedAt COLLATE BINARY)");
				}

				CheckDBTables = filename;
			}
		}


		public void Add(DateTime createdAt, LogType type, string log, params object[] args)
		{
			// Formatting happens only when arguments are given, so a message with braces and no
			// args is kept as is; with args, a malformed placeholder throws FormatException here,
			// before anything is queued.
			if (args != null && args.Length > 0)
				log = string.Format(log, args);

			this.taskQueue.Enqueue(new LogData { CreatedAt = createdAt, Type = type, Log = log });
		}

		public void Flush()
		{
			this.taskQueue.Flush();
		}
	}
}
