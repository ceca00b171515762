/*
 * Holds the changed fields of one entity row, keyed by field name, with its project, entity, row
 * index and primary key.
 */
using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    class EntityCascadingChange
    {
        public string Project { get; set; }
        public string Entity { get; set; }
        public int RowIndex { get; set; }
        public string PrimaryKey { get; set; }
        public Dictionary<string, FieldCascadingChange> Fields { get; set; }
    }
}
