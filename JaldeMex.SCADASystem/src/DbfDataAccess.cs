/*
 * Wraps a FastDBF DbfFile bound to one dbf path, fixed when the object is built, and exposes
 * reading, writing and soft deletion of its records by 0-based row index. An isOpen flag lets Open
 * reopen with new access modes and makes repeated Close calls do nothing. Write fills named
 * columns on an existing or new record and returns its index, or -1 when the row or a column is
 * not found.
 */
namespace JaldeMex.SCADASystem
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using SocialExplorer.IO.FastDBF;

    internal class DbfDataAccess : IDbfDataAccess
    {
        /// <summary>
        /// Passing this as the row index to Write builds a fresh record from the header instead of
        /// reading one; the same value is what Write returns on failure.
        /// </summary>
        public const int NewRecordId = -1;
        private readonly string projectPath;
        private readonly DbfFile dbfFile;

        private bool isOpen;

        public DbfDataAccess(string projectPath, Encoding encoding)
        {
            dbfFile = new DbfFile(encoding);
            this.projectPath = ExistingFile.Resolve(projectPath);
        }

        public int RecordCount
        {
            get
            {
                return dbfFile.RecordCount;
            }
        }

        public DbfFile DbfFile
        {
            get
            {
                return dbfFile;
            }
        }

        public void Open(FileAccess fileAccess, FileShare fileShare)
        {
            // An already open file is closed first, so calling Open twice with different
            // FileAccess values switches modes instead of keeping the first handle.
            if (isOpen)
            {
                Close();
            }

            dbfFile.Open(projectPath, FileMode.Open, fileAccess, fileShare);
            isOpen = true;
        }

        public void Close()
        {
            if (!isOpen)
            {
                return;
            }

            dbfFile.Close();
            isOpen = false;
        }

        public bool IsOpen()
        {
            return isOpen;
        }

        public bool IsDeleted(int rowIndex)
        {
            return dbfFile.IsDeleted(rowIndex);
        }

        public DbfRecord Read(int rowIndex)
        {
            return dbfFile.Read(rowIndex);
        }

        public bool Read(int rowIndex, DbfRecord recordToFill)
        {
            return dbfFile.Read(rowIndex, recordToFill);
        }

        public bool ReadNext(DbfRecord recordToFill)
        {
            return dbfFile.ReadNext(recordToFill);
        }

        public bool ReadValue(int index, int columnIndex, out string result)
        {
            return dbfFile.ReadValue(index, columnIndex, out result);
        }

        public int GetColumnIndex(string columnName)
        {
            return dbfFile.Header.FindColumn(columnName);
        }

        public int Write(int rowIndex, IDictionary<string, string> data)
        {
            DbfRecord dbfRecord;

            if (rowIndex != NewRecordId)
            {
                dbfRecord = dbfFile.Read(rowIndex);
            }
            else
            {
                dbfRecord = new DbfRecord(dbfFile.Header);
                dbfRecord.IsDeleted = false;
            }

            if (dbfRecord == null)
            {
                return -1;
            }

            foreach (var keyValuePair in data)
            {
                var i = GetColumnIndex(keyValuePair.Key);

                // An unknown column name stops the write before anything reaches the file; columns
                // assigned earlier in the loop only changed the in-memory record.
                if (i == -1)
                {
                    return -1;
                }

                dbfRecord[i] = keyValuePair.Value;
            }

            dbfFile.Write(dbfRecord);
            return dbfRecord.RecordIndex;
        }

        public bool Delete(int rowIndex)
        {
            var dbfRecord = dbfFile.Read(rowIndex);

            if (dbfRecord == null)
            {
                return false;
            }

            // Deletion only sets the record's deleted flag and writes it back, so the row stays in
            // the file and keeps its index.
            dbfRecord.IsDeleted = true;
            dbfFile.Write(dbfRecord);
            return true;
        }
    }
}
