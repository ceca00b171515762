// Stand-in for the FastDBF library (SocialExplorer.IO.FastDBF): one column of a dBASE III table.
namespace SocialExplorer.IO.FastDBF
{
    public enum DbfColumnType
    {
        Character,
        Number,
        Boolean,
        Date,
    }

    public class DbfColumn
    {
        public DbfColumn(string name, DbfColumnType type, int length, int decimals)
        {
            // A longer name is cut to ten characters here, while FastDBF throws for names over
            // eleven characters.
            this.Name = name.Length > 10 ? name.Substring(0, 10) : name;
            this.ColumnType = type;
            this.Length = type == DbfColumnType.Boolean ? 1 : type == DbfColumnType.Date ? 8 : length;
            this.DecimalCount = decimals;
        }

        public string Name { get; }

        public DbfColumnType ColumnType { get; }

        public int Length { get; }

        public int DecimalCount { get; }

        /// <summary>Offset of the column inside a record, after the deleted flag.</summary>
        public int DataAddress { get; internal set; }

        internal char TypeChar => this.ColumnType switch
        {
            DbfColumnType.Number => 'N',
            DbfColumnType.Boolean => 'L',
            DbfColumnType.Date => 'D',
            _ => 'C',
        };

        internal static DbfColumnType FromChar(char c) => char.ToUpperInvariant(c) switch
        {
            'N' or 'F' => DbfColumnType.Number,
            'L' => DbfColumnType.Boolean,
            'D' => DbfColumnType.Date,
            _ => DbfColumnType.Character,
        };
    }
}
