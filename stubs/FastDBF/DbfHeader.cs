// Stand-in for the FastDBF library (SocialExplorer.IO.FastDBF): the dBASE III header (columns, record count and sizes).
using System;
using System.Collections.Generic;

namespace SocialExplorer.IO.FastDBF
{
    public class DbfHeader
    {
        private readonly List<DbfColumn> columns = new List<DbfColumn>();

        public int ColumnCount => this.columns.Count;

        public DbfColumn this[int index] => this.columns[index];

        public int RecordCount { get; internal set; }

        /// <summary>Record size in bytes, deleted flag included.</summary>
        public int RecordLength { get; private set; } = 1;

        public int HeaderLength => 32 + (32 * this.columns.Count) + 1;

        /// <summary>True once the header is on disk: columns can no longer be added.</summary>
        public bool Locked { get; internal set; }

        public void AddColumn(DbfColumn column)
        {
            if (this.Locked)
            {
                throw new InvalidOperationException("The header is already written; columns cannot be added.");
            }

            // A copy, so a column taken from another header keeps its own offset there.
            var copy = new DbfColumn(column.Name, column.ColumnType, column.Length, column.DecimalCount) { DataAddress = this.RecordLength };
            this.RecordLength += copy.Length;
            this.columns.Add(copy);
        }

        public void AddColumn(string name, DbfColumnType type, int length, int decimals)
        {
            this.AddColumn(new DbfColumn(name, type, length, decimals));
        }

        /// <summary>Index of the named column (case-insensitive), or -1.</summary>
        public int FindColumn(string name)
        {
            return this.columns.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
