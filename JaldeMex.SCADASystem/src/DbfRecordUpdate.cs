using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// This is one row change. RowIndex identifies the record, and Fields holds only the changed
    /// columns, as strings.
    /// </summary>
    class DbfRecordUpdate
    {
        public int RowIndex { get; set; }
        
        /// <summary>
        /// Dictionary of only updated fields.
        /// Key = Field name, Value = Field Value.
        /// </summary>
        public IDictionary<string, string> Fields { get; set; }
    }
}
