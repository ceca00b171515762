// Stand-in for the FastDBF library (SocialExplorer.IO.FastDBF): one record, its column values kept as text.
using System;

namespace SocialExplorer.IO.FastDBF
{
    public class DbfRecord
    {
        private string[] values;

        public DbfRecord(DbfHeader header)
        {
            this.Header = header;
            this.RecordIndex = -1;
            this.Clear();
        }

        public DbfHeader Header { get; }

        public bool IsDeleted { get; set; }

        /// <summary>Zero-based row in the file; -1 until the record is written.</summary>
        public int RecordIndex { get; set; }

        public string this[int index]
        {
            get
            {
                this.EnsureSize();
                return this.values[index];
            }

            set
            {
                this.EnsureSize();
                this.values[index] = value ?? string.Empty;
            }
        }

        public string this[string columnName]
        {
            get => this[this.ColumnIndexOrThrow(columnName)];
            set => this[this.ColumnIndexOrThrow(columnName)] = value;
        }

        public int FindColumn(string name)
        {
            return this.Header.FindColumn(name);
        }

        /// <summary>Blanks every column.</summary>
        public void Clear()
        {
            this.values = new string[this.Header.ColumnCount];
            for (int i = 0; i < this.values.Length; i++)
            {
                this.values[i] = string.Empty;
            }
        }

        private void EnsureSize()
        {
            if (this.values.Length != this.Header.ColumnCount)
            {
                var old = this.values;
                this.Clear();
                Array.Copy(old, this.values, Math.Min(old.Length, this.values.Length));
            }
        }

        private int ColumnIndexOrThrow(string columnName)
        {
            int index = this.FindColumn(columnName);
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(columnName), "No column named " + columnName);
            }

            return index;
        }
    }
}
