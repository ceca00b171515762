using System;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Responsible for composing and parsing a PelnoVik entitie's Id.
    /// 
    ///     Project Name    +   "_" +   Rec Number
    /// EXAMPLE CURRENT
    ///     "PID,TREND"     +   "_" +   "29"
    /// EXAMPLE ARCHIVES
    ///     "PID_2016-05-17",   "TREND_2016-05-09"
    /// </summary>
    static class TorlerenEntityId
    {
        /// <summary>
        /// Creates an entity id format from PelnoVik entity values.
        /// </summary>
        public static string CreateEntityId(string projectName, int recordIndex) => projectName + "_" + recordIndex;

        /// <summary>
        /// Extracts Project Name from an entity id.
        /// </summary>
        public static string GetProjectName(string entityId) => !Validate(entityId) ? string.Empty : entityId.Substring(0, entityId.LastIndexOf("_"));

        /// <summary>
        /// Extracts Row Index from an entity id.
        /// </summary>
        public static int GetRecordIndex(string entityId) => !Validate(entityId) ? -1 : Convert.ToInt32(entityId.Substring(entityId.LastIndexOf("_") + 1));

        /// <summary>
        /// Validates that an entityId is in the correct format.
        /// </summary>
        public static bool Validate(string entityId)
        {
            if (entityId == null) return false;

            var keyIndex = entityId.LastIndexOf("_");
            if (keyIndex == -1) return false;

            // Is Row Index a valid integer?
            try
            {
                Convert.ToInt32(entityId.Substring(keyIndex + 1));
            }
            catch (Exception)
            {
                return false;
            }

            // Is Project Name empty?
            if (entityId.Substring(0, entityId.LastIndexOf("_")) == string.Empty)
            {
                return false;
            }

            return true;
        }
    }
}
