/*
 * Carries one entity's record update, with its row index and changed fields, plus the project,
 * definition ref, primary key, the field values before the change and any error.
 */
using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// An object representing an update to an entity.
    /// </summary>
    internal class EntityUpdate
    {
        public DbfRecordUpdate DbfUpdate { get; set; }
        public IError Error { get; set; }
        public bool Indirect { get; set; }
        public string EntityDefinitionRef { get; set; }
        public string ProjectName { get; set; }
        public string PrimaryKey { get; set; }
        public Dictionary<string, string> OldFields { get; set; }
    }
}
