/*
 * Reads DBF tables into DataTables and applies insert, update and delete commands to them through
 * DbfAccess, with text encoded in the system ANSI or OEM code page chosen once in the constructor.
 * Path-based methods open a new DbfAccess for each read or each command, and they pick the rows to
 * change by filtering on WhereParameters. The IDisposableAccess overloads instead reuse an access
 * opened by GetTableAccess and address rows by the RecordId of the first where parameter. Every
 * command list is validated in full before any command runs, so an invalid command stops the batch
 * before the first write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JaldeMex.Common.Language;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    public class DbfOperations : IDbfOperations
    {
        /// <summary>
        /// Encoding passed to every DbfAccess this instance creates; it is fixed for the object's
        /// lifetime.
        /// </summary>
        private readonly Encoding destinationEncoding;

        public DbfOperations(TorlerenIni ini)
        {
            var encodingHelper = new EncodingHelper();
            var ansiEncoding = encodingHelper.GetEncodingForSystemLocale(CodePageType.ANSI);
            // The OEM code page is used when the ini AnsiToOEM flag is set, and the ANSI code page
            // otherwise.
            destinationEncoding = ini.AnsiToOEM ? encodingHelper.GetEncodingForSystemLocale(CodePageType.OEM) : ansiEncoding;
        }

        public System.Data.DataTable GetTable(string path, string dbfName, bool addRecordId = false)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (dbfName is null)
            {
                throw new ArgumentNullException(nameof(dbfName));
            }

            return GetDataTable(Path.Combine(path, dbfName), addRecordId);
        }

        public System.Data.DataTable GetTableSubset(string path, string dbfName, CommandParameter[] filter)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (dbfName is null)
            {
                throw new ArgumentNullException(nameof(dbfName));
            }

            if (filter is null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            return GetDataTable(Path.Combine(path, dbfName), filter);
        }

        public void ExecuteCommands(string path, List<Command> commands)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (commands is null)
            {
                throw new ArgumentNullException(nameof(commands));
            }

            // Two separate passes mean that a failing command anywhere in the list throws before
            // any file is touched; an exception during the second pass can still leave earlier
            // commands applied.
            commands.ForEach(c => ValidateCommandData(c));
            commands.ForEach(c => InternalExecuteCommand(path, c));
        }

        public void ExecuteCommand(string path, Command command)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            ValidateCommandData(command);
            InternalExecuteCommand(path, command);
        }

        public List<string> GetTableColumnNamesAsList(string path, string dbfName)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (dbfName is null)
            {
                throw new ArgumentNullException(nameof(dbfName));
            }

            var result = new List<string>();
            // The access is disposed as soon as the names are copied into the list, so the file is
            // not held open afterwards.
            using (var da = new DbfAccess(Path.Combine(path, dbfName), destinationEncoding))
            {
                da.Open();
                da.GetColumnNames(result);
            }

            return result;
        }

        /// <summary>
        /// The caller owns the returned access and must dispose it. Until then the file stays open
        /// read-write with FileShare.Read, so other processes can read it but cannot write to it.
        /// </summary>
        public IDisposableAccess GetTableAccess(string path, string dbfName)
        {
            var da = new DbfAccess(Path.Combine(path, dbfName), destinationEncoding);
            da.Open(FileAccess.ReadWrite, FileShare.Read);
            return da;
        }

        public void ExecuteCommands(IDisposableAccess disposableAccess, List<Command> commands)
        {
            if (disposableAccess is null)
            {
                throw new ArgumentNullException(nameof(disposableAccess));
            }

            if (commands is null)
            {
                throw new ArgumentNullException(nameof(commands));
            }

            // Only a DbfAccess produced by this class can be used; any other IDisposableAccess
            // implementation is rejected with ArgumentException.
            var dbfAccess = disposableAccess as DbfAccess ?? throw new ArgumentException(nameof(disposableAccess));
            // Record-id validation applies here because rows are addressed by RecordId rather than
            // by filter values.
            commands.ForEach(c => ValidateCommandData(c, true));
            commands.ForEach(c => InternalExecuteCommand(dbfAccess, c));
        }

        public void ExecuteCommand(IDisposableAccess disposableAccess, Command command)
        {
            if (disposableAccess is null)
            {
                throw new ArgumentNullException(nameof(disposableAccess));
            }

            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            var dbfAccess = disposableAccess as DbfAccess ?? throw new ArgumentException(nameof(disposableAccess));
            ValidateCommandData(command, true);
            InternalExecuteCommand(dbfAccess, command);
        }

        private System.Data.DataTable GetDataTable(string path, bool addRecordId)
        {
            var result = new System.Data.DataTable();
            using (var da = new DbfAccess(path, destinationEncoding))
            {
                da.Open();
                da.Fill(result, addRecordId);
            }

            return result;
        }

        /// <summary>
        /// The filter goes to Open, so Fill receives only matching records, and no RecordId column
        /// is added.
        /// </summary>
        private System.Data.DataTable GetDataTable(string path, CommandParameter[] filter)
        {
            var result = new System.Data.DataTable();
            using (var da = new DbfAccess(path, destinationEncoding))
            {
                da.Open(FileAccess.Read, FileShare.Read, filter);
                da.Fill(result, false);
            }

            return result;
        }

        /// <summary>
        /// Each command opens its own file, named by DbfName, and closes it when done. Insert opens
        /// without a filter, while Update and Delete pass WhereParameters to Open so that only
        /// matching records are changed.
        /// </summary>
        private void InternalExecuteCommand(string path, Command command)
        {
            using (var da = new DbfAccess(Path.Combine(path, command.DbfName), destinationEncoding))
            {
                switch (command.Type)
                {
                    case CommandType.Insert:
                        da.Open(FileAccess.ReadWrite, FileShare.Read);
                        da.Add(command.SetValues);
                        break;
                    case CommandType.Update:
                        da.Open(FileAccess.ReadWrite, FileShare.Read, command.WhereParameters);
                        da.Update(command.SetValues);
                        break;
                    case CommandType.Delete:
                        da.Open(FileAccess.ReadWrite, FileShare.Read, command.WhereParameters);
                        da.Delete();
                        break;
                }
            }
        }

        /// <summary>
        /// Only the RecordId of the first where parameter is read; any further parameters are not
        /// consulted here.
        /// </summary>
        private void InternalExecuteCommand(DbfAccess dbfAccess, Command command)
        {
            switch (command.Type)
            {
                case CommandType.Insert:
                    {
                        dbfAccess.Add(command.SetValues);
                        break;
                    }

                case CommandType.Update:
                    {
                        dbfAccess.Update(command.SetValues, command.WhereParameters[0].RecordId);
                        break;
                    }

                case CommandType.Delete:
                    {
                        dbfAccess.Delete(command.WhereParameters[0].RecordId);
                        break;
                    }
            }
        }

        /// <summary>
        /// With useRecordId false, Update and Delete need filter values; with it true, they need
        /// non-negative record ids.
        /// </summary>
        private void ValidateCommandData(Command command, bool useRecordId = false)
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // Delete is the only command allowed without SetValues.
            if (command.SetValues is null && command.Type != CommandType.Delete)
            {
                throw new InvalidOperationException("Field set value not specified for Insert/Update operation");
            }

            // A set value longer than its field's MaxSize is rejected; for example, a 12-long
            // value with MaxSize 10 throws.
            if (command.Type != CommandType.Delete && command.SetValues.Any(p => p.Value.Length > p.MaxSize))
            {
                throw new InvalidOperationException("Field too long");
            }

            if (useRecordId)
            {
                // With null WhereParameters, only Insert passes. When parameters are given, any
                // negative RecordId fails for every command type, Insert included; for example,
                // RecordId -1 throws.
                if (command.WhereParameters is null ? command.Type != CommandType.Insert : command.WhereParameters.Any(p => p.RecordId < 0))
                {
                    throw new InvalidOperationException("Invalid record id specified for Update/Delete operation");
                }
            }
            else
            {
                // In filter mode, a null WhereParameters is accepted only for Insert, which never
                // filters.
                if (command.WhereParameters is null && command.Type != CommandType.Insert)
                {
                    throw new InvalidOperationException("Filter not specified for Update/Delete operation");
                }

                // A parameter with a null Value passes, because the lifted comparison null >
                // MaxSize evaluates to false.
                if (command.Type != CommandType.Insert && command.WhereParameters.Any(p => p.Value?.Length > p.MaxSize))
                {
                    throw new InvalidOperationException("Field too long");
                }
            }
        }
    }
}
