using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    /// <summary>
    /// Struct of index data
    /// </summary>
    internal struct DbfIndex
    {
        /// <summary>
        /// The project which all the indexed data is from (can be set to "*")
        /// </summary>
        public string ProjectName { get; set; }
        /// <summary>
        /// An ordered list of columns which have been fully or partially indexed.
        /// </summary>
        public List<IndexedColumn> IndexedColumns { get; set; }
        /// <summary>
        /// The mapped index, a reference type which can be updated.
        /// </summary>
        public MappedIndex Index { get; set; }

        /// <summary>
        /// A block of indexed, ordered fields
        /// </summary>
        public struct IndexedFields
        {
            /// <summary>
            /// Project key into MappedIndex.RecordIndexToListIndex; RefreshIndexLookup needs it to
            /// already be a key there.
            /// </summary>
            public string ProjectName { get; set; }
            /// <summary>
            /// One entry per column in the owning index's column list, in that order; null where
            /// the column was not indexed.
            /// </summary>
            public List<string> Values { get; set; }
            /// <summary>
            /// Row position in the source dbf, counted from 0, not the position in the sorted list.
            /// </summary>
            public int RowNumber { get; set; }
        }

        /// <summary>
        /// A columns which is indexed and whether the indexing is complete.
        /// </summary>
        public struct IndexedColumn
        {
            /// <summary>
            /// Column Name
            /// </summary>
            public string ColumnName { get; set; }
            /// <summary>
            /// Whether the column is fully indexed or not.
            /// </summary>
            public bool IsIndexed { get; set; }
        }

        /// <summary>
        /// A reference object which maintains a teh ordered index and some lookup maps.
        /// </summary>
        internal class MappedIndex
        {
            /// <summary>
            /// Maintains an ordered list of indexed columns
            /// </summary>
            /// <param name="projectName">The project that is indexed in this index.</param>
            public MappedIndex(string projectName) : this(new List<string>{projectName})
            {
            }

            /// <summary>
            /// Maintains an ordered list of indexed columns
            /// </summary>
            /// <param name="projectName">The project that is indexed in this index.</param>
            public MappedIndex(List<string> projectNames)
            {
                // Project names match ignoring case, so "Proj1" and "PROJ1" share one row map.
                RecordIndexToListIndex = new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase);
                IndexedFields = new List<IndexedFields>();
                foreach (var projectName in projectNames)
                {
                    // Every project gets an empty map up front so RefreshIndexLookup can index by
                    // project without a key check. A duplicate name just overwrites its own empty
                    // map.
                    RecordIndexToListIndex[projectName] = new Dictionary<int, int>();
                }
            }

            /// <summary>
            /// An index lookup table from the row number in the dbf to the location in the
            /// sorted list of idnexed fields.
            /// </summary>
            public Dictionary<string, Dictionary<int, int>> RecordIndexToListIndex { get; set; }
            /// <summary>
            /// The in-order list of indexed fields
            /// </summary>
            public List<IndexedFields> IndexedFields { get; set; }


            /// <summary>
            /// Call this to update RecordIndexToListIndex after updating IndexedFields.
            /// </summary>
            public void RefreshIndexLookup()
            {
                // The maps are cleared, not removed, so the set of known projects stays the same.
                foreach (var kvp in RecordIndexToListIndex)
                {
                    kvp.Value.Clear();
                }
                var index = 0;
                // Positions follow the current order of IndexedFields. For example, rows 7, 2, 5
                // in that order map to 7→0, 2→1, 5→2. A field whose project was not given to the
                // constructor throws KeyNotFoundException.
                foreach (var indexedField in IndexedFields)
                {
                    RecordIndexToListIndex[indexedField.ProjectName][indexedField.RowNumber] = index;
                    index++;
                }
            }
        }
    }
}
