/*
 * Reads a dbf once and builds an in-memory DbfIndex for one project. Each row that is not deleted
 * becomes an IndexedFields entry that holds its row number and one value slot per configured
 * column, and only the requested columns are filled. IndexOnly and IndexColumn are shortcuts for
 * IndexColumns with no names or with one name. After every row is read, RefreshIndexLookup maps
 * each dbf row number to its position in the list. On an IO, data or permission error, an empty
 * index is returned together with a matching error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SocialExplorer.IO.FastDBF;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    /// <summary>
    /// Gathers the specified index data from the dbf file.
    /// </summary>
    internal class IndexGatherer
    {
        readonly IDbfDataAccess dataAccess;
        readonly string projectName;
        /// <summary>
        /// The full ordered column list for the dbf. It sets the order of IndexedColumns and the
        /// size of every Values list.
        /// </summary>
        readonly List<string> columnNames;

        /// <summary>
        /// Primary constructor.
        /// </summary>
        /// <param name="dataAccess">The DBF source.</param>
        /// <param name="projectName">The project name associated with the DBF.</param>
        /// <param name="columnNames">Ordered list of column names associated to fields in the DBF.</param>
        public IndexGatherer(IDbfDataAccess dataAccess, string projectName, List<string> columnNames)
        {
            this.dataAccess = dataAccess;
            this.projectName = projectName;
            this.columnNames = columnNames;
        }

        /// <summary>
        /// Gathers a TorlerenError structure which records the index gathering process.
        /// </summary>
        /// <param name="index">The index read from the DBF</param>
        /// <returns>A TorlerenError structure which records the index gathering process.</returns>
        public TorlerenError IndexOnly(out DbfIndex index)
        {
            // With no requested columns, every value slot stays null and every column has
            // IsIndexed false. Only the row numbers and the lookup are gathered.
            return IndexColumns(new List<string>(), out index);
        }

        public TorlerenError IndexColumn(string columnName, out DbfIndex index)
        {
            return IndexColumns(new List<string> { columnName }, out index);
        }

        public TorlerenError IndexColumns(List<string> columnNames, out DbfIndex index)
        {
            var result = new TorlerenError();
            var indexToReturn = new DbfIndex
                                {
                                    ProjectName = projectName,
                                    IndexedColumns = new List<DbfIndex.IndexedColumn>(),
                                    Index = new DbfIndex.MappedIndex(projectName),
                                };
            try
            {
                // Opened read-only while allowing others to read and write. The finally block
                // closes the file on every path.
                dataAccess.Open(FileAccess.Read, FileShare.ReadWrite);
                foreach (var columnName in this.columnNames)
                {
                    // Every configured column is listed, and IsIndexed is true when the requested
                    // names contain it, ignoring case.
                    indexToReturn.IndexedColumns.Add(new DbfIndex.IndexedColumn()
                                                        {
                                                            ColumnName = columnName,
                                                            IsIndexed = columnNames.Any(x => x.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                                                        });
                }

                var recordCount = dataAccess.RecordCount;
                // Reading row 0 supplies a record object that is then reused for every row through
                // the filling overload of Read.
                var record = dataAccess.Read(0);
                // Each requested name is paired with its column index in the dbf and its slot in
                // the configured list. The slot is looked up with the upper-invariant name, so it
                // matches configured entries written in upper case.
                var indicies = columnNames.Select(cn => Tuple.Create(dataAccess.GetColumnIndex(cn), this.columnNames.IndexOf(cn.ToUpperInvariant()))).ToList();
                for (int rowNumber = 0; rowNumber < recordCount; rowNumber++)
                {
                    // A row that cannot be read empties both the list and the lookup and stops the
                    // scan, so the caller gets an error and no rows instead of a partial index.
                    if (!dataAccess.Read(rowNumber, record))
                    {
                        result.ErrorCode = ErrorCode.IndexerFileAccessError;
                        indexToReturn.Index.IndexedFields.Clear();
                        indexToReturn.Index.RecordIndexToListIndex.Clear();
                        break;
                    }
                    // Deleted rows are skipped, so list positions can differ from row numbers. If
                    // rows 0, 1 and 2 exist and row 1 is deleted, the list holds rows 0 and 2 at
                    // positions 0 and 1, and the lookup maps 0→0 and 2→1.
                    if (record.IsDeleted)
                        continue;

                    var indexedFields = new DbfIndex.IndexedFields
                                        {
                                            ProjectName = projectName,
                                            Values = new string[this.columnNames.Count].ToList(),
                                            RowNumber = rowNumber,
                                        };
                    // Values are trimmed only at the end. Slots of columns that were not requested
                    // stay null.
                    indicies.ForEach(ci => { indexedFields.Values[ci.Item2] = record[ci.Item1].TrimEnd(); });

                    indexToReturn.Index.IndexedFields.Add(indexedFields);
                }
                // Needed after the list is filled, because the row-to-position maps are built only
                // by this call.
                indexToReturn.Index.RefreshIndexLookup();
                index = indexToReturn;
            }
            catch (IOException)
            {
                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                // Each caught error replaces any partly built result with a new empty index for
                // the project, so the out parameter is always set on these paths.
                indexToReturn = new DbfIndex
                                {
                                    ProjectName = projectName,
                                    IndexedColumns = new List<DbfIndex.IndexedColumn>(),
                                    Index = new DbfIndex.MappedIndex(projectName),
                                };
                index = indexToReturn;
            }
            catch (InvalidDataException)
            {
                result.ErrorCode = ErrorCode.InvalidDataInFile;
                indexToReturn = new DbfIndex
                                {
                                    ProjectName = projectName,
                                    IndexedColumns = new List<DbfIndex.IndexedColumn>(),
                                    Index = new DbfIndex.MappedIndex(projectName),
                                };
                index = indexToReturn;
            }
            catch (UnauthorizedAccessException)
            {
                result.ErrorCode = ErrorCode.NoPermissionToIndexData;
                indexToReturn = new DbfIndex
                                {
                                    ProjectName = projectName,
                                    IndexedColumns = new List<DbfIndex.IndexedColumn>(),
                                    Index = new DbfIndex.MappedIndex(projectName),
                                };
                index = indexToReturn;
            }
            finally
            {
                dataAccess.Close();
            }
            return result;
        }
    }
}
