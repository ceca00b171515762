/*
 * Turns the string columns of a DataTable's rows into either one column's values or a key-to-value
 * dictionary built from two columns. Column names are lowercased before lookup.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    public static class DataTableExtensions
    {
        public static IEnumerable<string> ToColumnValues(this DataTable table, string columnName)
        {
            return table.AsEnumerable().Select(row => row.Field<string>(columnName.ToLowerInvariant()));
        }

        /// <summary>
        /// Enumerable.ToDictionary throws on a null or repeated key, so every key-column value must
        /// be unique. The overload below applies its comparer to that uniqueness check.
        /// </summary>
        public static IDictionary<string, string> ToDictionary(this DataTable table, string keyColumn, string valueColumn)
        {
            return table.AsEnumerable().ToDictionary(row => row.Field<string>(keyColumn.ToLowerInvariant()), row => row.Field<string>(valueColumn.ToLowerInvariant()));
        }

        public static IDictionary<string, string> ToDictionary(this DataTable table, string keyColumn, string valueColumn, System.StringComparer compare)
        {
            return table.AsEnumerable().ToDictionary(row => row.Field<string>(keyColumn.ToLowerInvariant()), row => row.Field<string>(valueColumn.ToLowerInvariant()), compare);
        }
    }
}
