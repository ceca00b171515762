using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    /// <summary>
    /// Wraps a DbfIndex.IndexedColumn so that SQL like functions can be run against it.
    /// </summary>
    internal sealed class WrappedIndexedFields : DynamicObject, IEntity
    {
        /// <summary>
        /// Indexed column names followed by "PROJECTNAME". Positions line up with Original.Values
        /// except for that last entry.
        /// </summary>
        readonly List<string> columns;

        /// <summary>
        /// Primary constructor.
        /// </summary>
        /// <param name="columns">Ordered list of indexed columns.</param>
        /// <param name="original">The indexed fields for a given row.</param>
        public WrappedIndexedFields(List<DbfIndex.IndexedColumn> columns, DbfIndex.IndexedFields original)
        {
            ThrowHelper.ThrowIfArgumentNull(columns, "columns");
            // Values must hold exactly one entry per indexed column, or column positions would
            // point at the wrong values.
            ThrowHelper.ThrowArgumentException(columns.Count != original.Values.Count, "original", "field number does not match to column number.");
            var names = columns.Select(c => c.ColumnName).ToList();
            // Appended last so it does not shift the positions used to index Original.Values.
            names.Add("PROJECTNAME");
            this.columns = names;
            Original = original;
        }

        /// <summary>
        /// Returns the names of the indexed columns followed by the project name field.
        /// </summary>
        /// <returns>See inherited doucmentation.</returns>
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return columns;
        }

        /// <summary>
        /// Generates a TorlerenField for the values requested.
        /// </summary>
        /// <param name="binder">See inherited doucmentation.</param>
        /// <param name="result">See inherited doucmentation.</param>
        /// <returns>See inherited doucmentation.</returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var field = binder.Name;
            object value;
            if (TryGetField(field, out value))
            {
                // Returns the bare value, not the field wrapper, so dynamic access yields strings.
                result = ((IField)value).Value;
                return true;
            }
            result = null;
            return false;
        }

        public IEntity Clone()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The original data.
        /// </summary>
        public DbfIndex.IndexedFields Original { get; private set; }

        #region Designed for Dynamic Binding
        private bool TryGetField(string fieldName, out object value)
        {
            // Checked before the column search, because "PROJECTNAME" in columns has no matching
            // slot in Values.
            if (fieldName.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase))
            {
                value = new TorlerenField(fieldName, Original.ProjectName, true);
                return true;
            }

            // Case-insensitive match on the first column with that name.
            var index = columns.FindIndex(column => fieldName.Equals(column, StringComparison.OrdinalIgnoreCase));
            if (index != -1)
            {
                // The value is null when the column is known but was not gathered.
                value = new TorlerenField(fieldName, Original.Values[index], true);
                return true;
            }
            value = null;
            return false;
        }
        #endregion

        #region Unsupported Members

        public string EntityDefinitionRef
        {
            get { throw new NotSupportedException(); }
        }

        public string Id
        {
            get { throw new NotSupportedException(); }
        }

        public IError Error
        {
            get { throw new NotSupportedException(); }
        }

        public int FieldLength
        {
            get { throw new NotSupportedException(); }
        }

        IField IEntity.this[int fieldIndex]
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The only IEntity member that works. It returns null instead of throwing for an unknown
        /// field.
        /// </summary>
        IField IEntity.this[string field]
        {
            get
            {
                object value;
                return TryGetField(field, out value) ? (IField)value : null;
            }
        }

        #endregion
    }
}
