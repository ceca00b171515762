/*
 * Wraps one dBASE file on disk for reading and editing through the FastDBF library. Open attaches
 * the file, and an optional filter pass records which record indices match. Fill then copies
 * either those records or all live records into a DataTable. Add, Update and Delete write through
 * the same open DbfFile, and the parameterless Update and Delete act on the filtered index list.
 * Close and Dispose release the file and forget the filter, so each filtered operation needs a
 * filtered Open first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using SocialExplorer.IO.FastDBF;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    internal class DbfAccess : IDisposableAccess
    {
        /// <summary>
        /// Name of the extra column that Fill can append to hold each row's record index, which a
        /// caller can pass back to Update or Delete by index.
        /// </summary>
        public static readonly string ColumnRecordId = "_record_id_";

        protected readonly string filePath;
        protected readonly DbfFile dbfFile;
        private bool isOpen;
        /// <summary>
        /// Indices of records that passed the filters of the last filtered Open. It is null when
        /// the file was opened without filters, and then Fill reads every live record.
        /// </summary>
        private List<int> readList;

        public DbfAccess(string filePath, Encoding encoding)
        {
            if (filePath == null)
            {
                throw (new ArgumentNullException(nameof(filePath)));
            }

            if (encoding == null)
            {
                throw (new ArgumentNullException(nameof(encoding)));
            }

            this.filePath = filePath;
            dbfFile = new DbfFile(encoding);
            isOpen = false;
        }

        public void Open()
        {
            this.Open(FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Reopening closes the file first, which also discards any earlier filter list.
        /// </summary>
        public void Open(FileAccess fileAccess, FileShare fileShare)
        {
            if (isOpen)
            {
                this.Close();
            }

            dbfFile.Open(filePath, FileMode.Open, fileAccess, fileShare);
            isOpen = true;
        }

        /// <summary>
        /// Filters combine with AND: a record is kept only if every named column, once trimmed,
        /// equals its value ignoring case. For example, NAME "PUMP1  " matches the filter "pump1".
        /// Deleted and null records are never listed, and an unknown filter column throws
        /// ArgumentException during the scan. An empty filter array keeps every live record.
        /// </summary>
        public void Open(FileAccess fileAccess, FileShare fileShare, CommandParameter[] filters)
        {
            this.Open(fileAccess, fileShare);

            readList = new List<int>();
            for (var i = 0; i < dbfFile.RecordCount; ++i)
            {
                var record = dbfFile.Read(i);

                if (record != null && !record.IsDeleted)
                {
                    bool passFilter = true;
                    foreach (var f in filters)
                    {
                        var index = dbfFile.Header.FindColumn(f.Name);

                        if (index < 0)
                        {
                            throw (new ArgumentException("Invalid filter [" + f.Name + "]"));
                        }

                        var columnData = record[index].Trim();
                        passFilter = String.Equals(columnData, f.Value, StringComparison.CurrentCultureIgnoreCase);

                        // Terminate the loop as soon as the current filter fails
                        if (!passFilter)
                        {
                            break;
                        }
                    }

                    if (passFilter)
                    {
                        readList.Add(i);
                    }
                }
            }
        }

        public void Close()
        {
            if (isOpen)
            {
                dbfFile.Close();
            }

            readList?.Clear();
            readList = null;
            isOpen = false;
        }

        /// <summary>
        /// Appends the header's column names in file order; when the file is not open the list is
        /// left untouched.
        /// </summary>
        public void GetColumnNames(List<string> columns)
        {
            if (columns == null)
            {
                throw (new ArgumentNullException(nameof(columns)));
            }

            if (isOpen)
            {
                for (var i = 0; i < dbfFile.Header.ColumnCount; ++i)
                {
                    columns.Add(dbfFile.Header[i].Name);
                }
            }
        }

        /// <summary>
        /// Replaces the table's schema and rows with the file's columns and records; a closed file
        /// leaves the table as it was.
        /// </summary>
        public void Fill(DataTable dataTable, bool addRecordId = false)
        {
            if (dataTable == null)
            {
                throw (new ArgumentNullException(nameof(dataTable)));
            }

            if (!isOpen)
            {
                return;
            }

            dataTable.Rows.Clear();
            dataTable.Columns.Clear();
            AddTableSchema(dataTable, addRecordId);

            if (readList != null)
            {
                // Deleted and null records were already dropped when this list was built.
                foreach (var index in readList)
                {
                    var record = dbfFile.Read(index);
                    AddTableRow(dataTable, record);
                }
            }
            else
            {
                for (var i = 0; i < dbfFile.RecordCount; ++i)
                {
                    var record = dbfFile.Read(i);
                    if (record != null && !record.IsDeleted)
                    {
                        AddTableRow(dataTable, record);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a blank record from the header and appends it, skipping parameters that name no
        /// column. Returns whether the written record received a non-negative index.
        /// </summary>
        public bool Add(CommandParameter[] setValues)
        {
            var record = new DbfRecord(dbfFile.Header);
            record.IsDeleted = false;
            record.Clear();

            foreach (var cp in setValues)
            {
                var index = dbfFile.Header.FindColumn(cp.Name);
                if (index >= 0)
                {
                    record[index] = cp.Value;
                }
            }

            dbfFile.Write(record);
            return record.RecordIndex >= 0;
        }

        /// <summary>
        /// Applies the update to each record listed by the last filtered Open and returns how many
        /// records were written.
        /// </summary>
        public int Update(CommandParameter[] setValues)
        {
            var result = 0;

            foreach (var index in readList)
            {
                result += Update(setValues, index);
            }

            return result;
        }

        /// <summary>
        /// Overwrites the named columns of one record in place. It returns 1 only if at least one
        /// parameter matched a column; otherwise nothing is written and 0 is returned.
        /// </summary>
        public int Update(CommandParameter[] setValues, int recordIndex)
        {
            var record = dbfFile.Read(recordIndex);
            if (record != null)
            {
                var bWasUpdated = false;
                foreach (var cp in setValues)
                {
                    var index = dbfFile.Header.FindColumn(cp.Name);
                    if (index >= 0)
                    {
                        record[index] = cp.Value;
                        bWasUpdated = true;
                    }
                }

                if (bWasUpdated)
                {
                    dbfFile.Update(record);
                    return 1;
                }
            }

            return 0;
        }

        public int Delete()
        {
            var result = 0;

            foreach (var index in readList)
            {
                result += Delete(index);
            }

            return result;
        }

        /// <summary>
        /// Marks the record deleted and writes it back instead of removing it, so Fill and the
        /// filter pass skip it through IsDeleted.
        /// </summary>
        public int Delete(int recordIndex)
        {
            var record = dbfFile.Read(recordIndex);
            if (record != null)
            {
                record.IsDeleted = true;
                dbfFile.Write(record);
                return 1;
            }

            return 0;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private void AddTableSchema(DataTable dataTable, bool addRecordId)
        {
            for (var i = 0; i < dbfFile.Header.ColumnCount; ++i)
            {
                dataTable.Columns.Add(new DataColumn(dbfFile.Header[i].Name)
                {
                    MaxLength = dbfFile.Header[i].Length
                });
            }

            if (addRecordId)
            {
                dataTable.Columns.Add(new DataColumn(ColumnRecordId)
                {
                    MaxLength = 11 // I.e. length of maximum 32bit int.
                });
            }
        }

        private void AddTableRow(DataTable dataTable, DbfRecord record)
        {
            var dataRow = dataTable.NewRow();
            foreach (DataColumn column in dataTable.Columns)
            {
                if (column.ColumnName == ColumnRecordId)
                {
                    dataRow[column.ColumnName] = record.RecordIndex.ToString();
                }
                else
                {
                    // Values are looked up by column name and trimmed of the padding of
                    // fixed-width dBASE fields.
                    dataRow[column.ColumnName] = record[column.ColumnName].Trim();
                }
            }

            dataTable.Rows.Add(dataRow);
        }

        #region IDisposable Implementation

        private bool disposed;

        // Implementation of Dispose pattern.
        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls no-ops.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                Close();
            }

            disposed = true;
        }

        #endregion
    }
}
