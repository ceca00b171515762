using SocialExplorer.IO.FastDBF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Creates dbf accessors that share one encoding.
    /// </summary>
    internal interface IDbfDataAccessFactory
    {
        /// <summary>
        /// Encoding of the dbf file.
        /// </summary>
        Encoding Encoding { get; }

        /// <summary>
        /// Gets an implementation of IDBFDataAccess for the given file path.
        /// </summary>
        /// <param name="fullDbfPath">The full path to the dbf file.</param>
        /// <returns>An implementation of IDbfDataAccess.</returns>
        IDbfDataAccess GetDbfDataAccess(string fullDbfPath);
    }

    /// <summary>
    /// Row-level read, write and delete access to a single dbf file. Rows are numbered from 0, and
    /// Open must be called before any read or write.
    /// </summary>
    internal interface IDbfDataAccess
    {
        /// <summary>
        /// The number of records in the dbf file.
        /// </summary>
        int RecordCount { get; }

        /// <summary>
        /// Gives direct access to the underlying DbfFile object.
        /// </summary>
        DbfFile DbfFile { get; }

        /// <summary>
        /// Opens the dbf file.
        /// </summary>
        /// <param name="fileAccess">Determines if the file is going to be open for
        /// write (ReadWrite), or just reading(Read)</param>
        /// <param name="fileShare">Determines whether the file is shared for read ("Read") or
        /// ("None"). If "None", will throw an exception if it can't get exclusive access.</param>
        void Open(FileAccess fileAccess, FileShare fileShare);

        /// <summary>
        /// Closes the dbf file. DbfFile is IDisposable, if you get a choice, please use using().
        /// </summary>
        void Close();

        /// <summary>
        /// Returns true if the file is open.
        /// </summary>
        /// <returns></returns>
        bool IsOpen();

        /// <summary>
        /// Checks if a row in the Dbf file has been deleted.
        /// </summary>
        /// <remarks>
        /// This would occur if the row had been "zapped"
        /// </remarks>
        /// <param name="rowIndex">The row to check for deletion</param>
        /// <returns>True if row is deleted, false otherwise.</returns>
        bool IsDeleted(int rowIndex);

        /// <summary>
        /// Reads the entire row at rowIndex.
        /// </summary>
        /// <param name="rowIndex">The row of the Dbf file to read. The first row is 0.
        /// The last row is RecordCount - 1.</param>
        /// <returns>The data in the row if the row read was successful, otherwise false.</returns>
        DbfRecord Read(int rowIndex);

        /// <summary>
        /// Reads the entire row at line rowIndex into a supplied DbfRecord.
        /// </summary>
        /// <param name="rowIndex">The row of the Dbf file to read. The first row is 0.
        /// The last row is RecordCount - 1.</param>
        /// <param name="recordToFill">The record into which to read the data.</param>
        /// <returns>True if the row read was successful, otherwise false.</returns>
        bool Read(int rowIndex, DbfRecord recordToFill);

        /// <summary>
        /// Reads the next sequential record from the DBF file and fills the 
        /// provided DbfRecord.
        /// </summary>
        /// <param name="recordToFill">The record to contain the read data.</param>
        /// <returns></returns>
        bool ReadNext(DbfRecord recordToFill);

        /// <summary>
        /// Reads the data from a given row based on the column name.
        /// This will give a string representation of the data
        /// </summary>
        /// <param name="index">The index of the row to read.</param>
        /// <param name="columnIndex">The column index.</param>
        /// <param name="result">The string to contain the read data.</param>
        /// <returns>True if read succeeds, false otherwise.</returns>
        bool ReadValue(int index, int columnIndex, out string result);

        /// <summary>
        /// Gets the index of a column given the column name. Returns -1
        /// if the column is not found.
        /// </summary>
        /// <param name="columnName">Name of the column to search for.</param>
        /// <returns>The index if column is found, otherwise -1.</returns>
        int GetColumnIndex(string columnName);

        /// <summary>
        /// Overwrites a row in the Dbf file with the data in the supplied locations.
        /// </summary>
        /// <param name="rowIndex">The index of the row to write.</param>
        /// <param name="data">
        /// Key-value pairs where the key is the column name and the value is the value
        /// which is to be written in that location.
        /// Fields which are not referenced in the Keys are left unchanged.
        /// </param>
        /// <returns>The number of fields written to the record.</returns>
        int Write(int rowIndex, IDictionary<string, string> data);

        /// <summary>
        /// Deletes the record specified.
        /// </summary>
        /// <param name="rowIndex">The record number (or index) to delete.</param>
        /// <returns>True on success, otherwise false.</returns>
        bool Delete(int rowIndex);
    }
}
