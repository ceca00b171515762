/*
 * Reads the records of one dBASE table from the folder that [CTEDIT] RUN names in the product ini,
 * looked up through TorlerenParameterWrapper. Open must succeed first. GetFirstRecord and
 * GetNextRecord then walk the records that are not deleted, and GetFieldValue reads a field of the
 * record they reached.
 */
namespace Torleren.PelnoVik.RuntimeConfiguration
{
    using System;
    using System.IO;
    using System.Text;
    using SocialExplorer.IO.FastDBF;

    /// <summary>
    /// Reads a table of the run project's database: the dBASE file &lt;table&gt;.DBF in the folder
    /// named by [CTEDIT] RUN. Records are read in order; deleted records are skipped.
    /// </summary>
    public class RuntimeDatabaseWrapper
    {
        private readonly string table;
        /// <summary>
        /// Null until Open finds the table, and null again once GetNextRecord runs past the last
        /// record. From then on GetFirstRecord returns false until Open is called again.
        /// </summary>
        private DbfFile file;
        /// <summary>
        /// Index of the record that GetFieldValue reads; -1 before the first move.
        /// </summary>
        private int current = -1;

        public RuntimeDatabaseWrapper(string table)
        {
            this.table = table;
        }

        public bool Open()
        {
            string folder = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", string.Empty);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return false;
            }
            foreach (string path in Directory.GetFiles(folder))
            {
                // Matches ignoring case, so table "Units" finds UNITS.DBF; the first match in the
                // folder listing is opened.
                if (string.Equals(Path.GetFileName(path), table + ".dbf", StringComparison.OrdinalIgnoreCase))
                {
                    file = new DbfFile(Encoding.Default);
                    file.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return true;
                }
            }
            return false;
        }

        public bool GetFirstRecord()
        {
            current = -1;
            return GetNextRecord() != -1;
        }

        /// <summary>Moves to the next record; -1 at the end.</summary>
        public int GetNextRecord()
        {
            do
            {
                current++;
            }
            while (file != null && current < file.RecordCount && file.IsDeleted(current));
            if (file == null || current >= file.RecordCount)
            {
                file?.Close();
                file = null;
                return -1;
            }
            return current;
        }

        public string GetFieldValue(string field)
        {
            string value;
            int column = file == null ? -1 : file.Header.FindColumn(field);
            // An unknown field, a closed file or a failed read each give an empty string; values
            // that are found are trimmed.
            return column >= 0 && file.ReadValue(current, column, out value) ? value.Trim() : string.Empty;
        }
    }
}
