/*
 * Holds a column name and sort direction, rejecting null, empty or whitespace names at
 * construction; only the direction can change afterwards.
 */
namespace JaldeMex.SCADASystem
{
    using JaldeMex.Common.ThrowHelper;

    public class SortDefinition
    {
        public SortDefinition(string columnName, bool sortAscending)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(columnName, nameof(columnName));
            this.ColumnName = columnName;
            this.SortAscending = sortAscending;
        }

        public string ColumnName { get; private set; }

        public bool SortAscending { get; set; }

        public override string ToString()
        {
            // Column "Name" ascending gives "Name ASC"; descending gives "Name DESC".
            return this.ColumnName + " " + (this.SortAscending ? "ASC" : "DESC");
        }
    }
}
