/*
 * Holds query results in memory. A Table owns an ordered, name-indexed set of columns and a list
 * of rows. Each TableRow keeps a fixed-size cell array sized from the column count when the row is
 * created, so all columns must be added before any row, as ReadTable in the connector does.
 */
using System.Collections.Generic;

namespace UtilitiesLibrary.Data.SQLiteUtilities
{
    public class Table
    {
        private readonly TableColumnCollection columns;
        private readonly List<TableRow> rows;

        public TableColumnCollection Columns { get { return this.columns; } }

        public List<TableRow> Rows {
            get { return this.rows; }
        }

        public Table()
        {
            this.columns = new TableColumnCollection();
            this.rows = new List<TableRow>();
        }
    }

    /// <summary>
    /// One row of a Table, a cell per column. A cell left unset, as ReadTable leaves a NULL, reads
    /// as null.
    /// </summary>
    public class TableRow
    {
        private readonly Table table;
        private readonly object[] cells;

        /// <summary>
        /// The cell count is fixed here, so a column added later has no cell and indexing it throws
        /// an IndexOutOfRangeException.
        /// </summary>
        public TableRow(Table table)
        {
            this.table = table;
            this.cells = new object[table.Columns.Count];
        }

        /// <summary>
        /// Raw cell access by position, with no conversion; an index outside the column range
        /// throws.
        /// </summary>
        public object this[int index]
        {
            get { return this.cells[index]; }
            set { this.cells[index] = value; }
        }

        /// <summary>
        /// Converts the named cell through ValueConverter. A null cell or an unknown column gives
        /// defaultValue.
        /// </summary>
        public T Get<T>(string columnName, T defaultValue)
        {
            TableColumn column = this.table.Columns[columnName];
            if (column == null)
                return defaultValue;

            return ValueConverter.ChangeType<T>(this.cells[column.Index], defaultValue);
        }
    }

    public class TableColumn
    {
        public int Index { get; private set; }

        public string Name { get; private set; }

        public System.Type Type { get; private set; }

        public string SQLiteType { get; private set; }

        public TableColumn(int index, string name, System.Type type, string sqliteType)
        {
            this.Index = index;
            this.Name = name;
            this.Type = type;
            // Normalised so that type checks compare upper-case names without padding: "
            // varchar(20) " becomes "VARCHAR(20)".
            this.SQLiteType = sqliteType.ToUpper().Trim();
        }
    }


    /// <summary>
    /// Keeps columns both in insertion order and by name; the two stay in step because Add is the
    /// only way to add a column.
    /// </summary>
    public class TableColumnCollection : System.Collections.Generic.IEnumerable<TableColumn>
    {
        private readonly Dictionary<string, TableColumn> columnsByName;
        private readonly List<TableColumn> columnsByIndex;

        public TableColumnCollection()
        {
            this.columnsByName = new Dictionary<string, TableColumn>();
            this.columnsByIndex = new List<TableColumn>();
        }

        public void Add(TableColumn column)
        {
            // Dictionary.Add throws on a repeated name before the list is touched. A result with
            // two columns both called "id", such as a join selecting a.id and b.id, therefore
            // makes ReadTable fail unless one of them is aliased.
            this.columnsByName.Add(column.Name, column);
            this.columnsByIndex.Add(column);
        }

        /// <summary>
        /// Name lookup uses the default case-sensitive comparer, so "ID" does not find "id". An
        /// unknown name gives null instead of throwing.
        /// </summary>
        public TableColumn this[string key]
        {
            get
            {
                if (!this.columnsByName.ContainsKey(key))
                    return null;

                return this.columnsByName[key];
            }
        }

        public TableColumn this[int index]
        {
            get
            {
                // Out-of-range positions also give null rather than an exception.
                if (index < 0 || index >= this.columnsByIndex.Count)
                    return null;

                return this.columnsByIndex[index];
            }
        }

        public System.Collections.Generic.IEnumerator<TableColumn> GetEnumerator()
        {
            return this.columnsByIndex.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.columnsByIndex.GetEnumerator();
        }

        public bool ContainsKey(string key)
        {
            return this.columnsByName.ContainsKey(key);
        }

        public int Count { get { return this.columnsByIndex.Count; } }
    }
}
