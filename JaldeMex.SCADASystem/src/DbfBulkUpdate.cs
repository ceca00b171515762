using System;
using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// An object representing a bulk update from a PelnoVik resultset.
    /// </summary>
    class DbfBulkUpdate
    {
        /// <summary>
        /// This is the row index that marks a record not yet written to the DBF.
        /// </summary>
        const int NewRecordId = -1;

        /// <summary>
        /// A collection of entities that have had their own DBFs added to.
        /// </summary>
        public ICollection<EntityUpdate> Adds { get; set; }

        /// <summary>
        /// A collection of entities that have had their own DBF updated.
        /// </summary>
        public ICollection<EntityUpdate> Updates { get; set; }

        /// <summary>
        /// A collection of entities that have had their own DBF deleted.
        /// </summary>
        public ICollection<EntityUpdate> Deletes { get; set; }

        /// <summary>
        /// A collection of file updates
        /// </summary>
        public ICollection<Tuple<string, byte[]>> FileUpdates { get; set; }

        /// <summary>
        /// A collection of file deletes
        /// </summary>
        public ICollection<string> FileDeletes { get; set; }

        /// <summary>
        /// The Project Name field for all the updates in this bulk update.
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// The Path field for all the updates in this bulk update.
        /// </summary>
        public string PathToDBF { get; set; }

        /// <summary>
        /// The Entity Reference for all the updates in this bulk update.
        /// </summary>
        public string EntityRef { get; set; }
    }
}
