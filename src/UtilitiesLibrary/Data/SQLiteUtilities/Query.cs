using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace UtilitiesLibrary.Data.SQLiteUtilities
{
    /// <summary>
    /// SQL text with named parameters. The values are bound only when GetCommand makes the
    /// command, with the settings of the connector it is given, so one Query can serve several
    /// rows and several files.
    /// </summary>
    public class Query : ICloneable
    {
        private readonly SQLiteConnector connector;
        private readonly Dictionary<string, object> parameters;

        public string SQL { get; set; }

        public Query(SQLiteConnector connector)
        {
            this.connector = connector;
            this.parameters = new Dictionary<string, object>();
        }

        /// <summary>
        /// Adds the named parameter, or replaces its value when it is already there.
        /// </summary>
        public object this[string name]
        {
            set { this.parameters[name] = value; }
        }

        public void AddParameter(string name, object value)
        {
            this[name] = value;
        }

        /// <summary>
        /// A command on db's connection, in its current transaction. Null is bound as DBNull. A
        /// DateTime is bound as text with db.DateTimePrecision fractional digits, turned to UTC
        /// first when db.DateTimeKind is Utc. A Guid is bound as its 16 bytes when db.BinaryGuid
        /// is set, else as its string.
        /// </summary>
        public SQLiteCommand GetCommand(SQLiteConnector db)
        {
            SQLiteCommand command = new SQLiteCommand(this.SQL, db.Connection, db.Transaction);
            foreach (KeyValuePair<string, object> parameter in this.parameters)
            {
                object value = parameter.Value ?? DBNull.Value;
                if (value is DateTime)
                {
                    DateTime date = (DateTime)value;
                    if (db.DateTimeKind == DateTimeKind.Utc)
                    {
                        date = date.ToUniversalTime();
                    }

                    value = date.ToString("yyyy-MM-dd HH:mm:ss" + (db.DateTimePrecision > 0 ? "." + new string('f', db.DateTimePrecision) : ""));
                }
                else if (value is Guid)
                {
                    value = db.BinaryGuid ? (object)((Guid)value).ToByteArray() : value.ToString();
                }

                command.Parameters.AddWithValue(parameter.Key, value);
            }

            return command;
        }

        public object Clone()
        {
            Query clone = new Query(this.connector) { SQL = this.SQL };
            foreach (KeyValuePair<string, object> parameter in this.parameters)
            {
                clone.AddParameter(parameter.Key, parameter.Value);
            }

            return clone;
        }
    }
}
