/*
 * Holds a field name, a list of table names, a TypeCode and a configuration flag, and builds
 * "table.field" names from them. The first constructor copies any sequence of table names and the
 * second wraps a single one. Name and HasTable look only at the first table, while NameList gives
 * one entry per table. Clone copies the table list and carries Prefix across.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using JaldeMex.AlmCommon;

    internal class DataPath : IDataPath
    {
        internal DataPath(IEnumerable<string> tableNames, string fieldName, TypeCode type, bool configuration)
        {
            if (tableNames != null)
            {
                // Copies the names into a list owned by this path.
                CSTableNames = new List<string>();
                foreach (var tableName in tableNames)
                    CSTableNames.Add(tableName);
            }
            CSFieldName = fieldName;
            Type = type;
            IsConfiguration = configuration;
        }

        internal DataPath(string tableName, string fieldName, TypeCode type, bool configuration)
        {
            CSTableNames = new List<string>();
            CSTableNames.Add(tableName);
            CSFieldName = fieldName;
            Type = type;
            IsConfiguration = configuration;
        }

        public List<string> NameList
        {
            get
            {
                List<string> fullNames = new List<string>();
                // A blank or whitespace field name yields an empty list even when tables exist. A
                // null or empty table name contributes the bare field name, so tables "A" and ""
                // with field "X" give "A.X" and "X".
                if (!string.IsNullOrWhiteSpace(CSFieldName))
                {
                    foreach (var tableName in CSTableNames)
                    {
                        if (!string.IsNullOrEmpty(tableName))
                        {
                            fullNames.Add(tableName + "." + CSFieldName);
                        }
                        else
                        {
                            fullNames.Add(CSFieldName);
                        }
                    }
                }
                return fullNames;
            }
        }

        public string Name
        {
            get
            {
                // Only the first table qualifies the name, so tables "A" and "B" with field "X"
                // give "A.X". With no tables the result is empty.
                int count = CSTableNames.Count;
                if (count > 0)
                {
                    string tableName = CSTableNames[0];
                    if (!string.IsNullOrEmpty(tableName))
                    {
                        return tableName + "." + CSFieldName;
                    }
                    else
                    {
                        return CSFieldName;
                    }
                }
                return string.Empty;
            }
        }

        public bool HasTable
        {
            get
            {
                // A path whose first table name is null or empty reports no table.
                return CSTableNames.Count > 0 && !string.IsNullOrEmpty(CSTableNames[0]);
            }
        }

        public TypeCode Type
        {
            get;
            internal set;
        }

        public bool IsConfiguration
        {
            get;
            internal set;
        }

        internal List<string> CSTableNames
        {
            get;
            private set;
        }

        internal string CSFieldName
        {
            get;
            private set;
        }

        internal string Prefix
        {
            get;
            set;
        }

        internal DataPath Clone()
        {
            // ToArray gives the clone its own list, so later changes to either list leave the
            // other alone.
            var newPath = new DataPath(CSTableNames.ToArray(), CSFieldName, Type, IsConfiguration);
            newPath.Prefix = this.Prefix;
            return newPath;
        }
    }
}
