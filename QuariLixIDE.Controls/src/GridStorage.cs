/*
 * Saves a RadGridView's layout as JSON to a file and restores part of it from that file. Serialize
 * gathers each column's name, header, display order, width and visibility, plus the group, sort
 * and filter descriptors, into a private Storage object and writes it with null values left out.
 * Deserialize reads the file back. It gives up silently on files over the size limit, on null
 * JSON, and on IO, access, security or JSON errors. It then applies only column order, width and
 * visibility, matching columns by unique name.
 */
namespace JaldeMex.ValraRio.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Linq;
using System.Security;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using JaldeMex.Common.ThrowHelper;

internal static class GridStorage
{
    #region fields

    /// <summary>
    /// Files longer than this many bytes (10,000,000) are not read, and Deserialize returns without
    /// touching the grid.
    /// </summary>
    private const int MaxDeserializationStreamLength = 10000000;

    #endregion

    #region methods

    public static void Serialize(this RadGridView gridView, string fullPath)
    {
        ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));
        ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(fullPath, nameof(fullPath));

        // The Cast calls require every group, sort and filter descriptor to be column-based; any
        // other type throws InvalidCastException.
        var storage = new Storage
        {
            ColumnsStorage = new List<ColumnStorage>(),
            SortsStorage = new List<SortStorage>(),
            FiltersStorage = new List<FilterStorage>(),
            GroupsStorage = gridView.GroupDescriptors.Cast<ColumnGroupDescriptor>()
                .Select(d => new GroupStorage
                {
                    ColumnUniqueName = d.Column.UniqueName,
                    SortDirection = d.SortDirection
                })
                .ToList()
        };

        foreach (var column in gridView.Columns)
        {
            // The header is stored through ToString, so every column needs a non-null header.
            storage.ColumnsStorage.Add(new ColumnStorage
            {
                UniqueName = column.UniqueName,
                Header = column.Header.ToString(),
                DisplayOrder = column.DisplayIndex,
                Width = column.Width,
                IsVisible = column.IsVisible
            });
        }

        foreach (var sortDescriptor in gridView.SortDescriptors.Cast<ColumnSortDescriptor>())
        {
            storage.SortsStorage.Add(new SortStorage
            {
                ColumnUniqueName = sortDescriptor.Column.UniqueName,
                SortDirection = sortDescriptor.SortDirection
            });
        }

        foreach (var filterDescriptor in gridView.FilterDescriptors)
        {
            var fd = (IColumnFilterDescriptor)filterDescriptor;

            var filter = new FilterStorage
            {
                ColumnUniqueName = fd.Column.UniqueName
            };

            filter.SelectedDistinctValues.AddRange(fd.DistinctFilter.DistinctValues);

            // Only active field filters are stored; an inactive one stays null and is left out of
            // the JSON by NullValueHandling.Ignore.
            if (fd.FieldFilter.Filter1.IsActive)
            {
                filter.Filter1 = new FilterDescriptorProxy
                {
                    Operator = fd.FieldFilter.Filter1.Operator,
                    Value = fd.FieldFilter.Filter1.Value,
                    IsCaseSensitive = fd.FieldFilter.Filter1.IsCaseSensitive,
                };
            }
            // The logical operator is stored even when neither field filter is active.
            filter.FieldFilterLogicalOperator = fd.FieldFilter.LogicalOperator;
            if (fd.FieldFilter.Filter2.IsActive)
            {
                filter.Filter2 = new FilterDescriptorProxy
                {
                    Operator = fd.FieldFilter.Filter2.Operator,
                    Value = fd.FieldFilter.Filter2.Value,
                    IsCaseSensitive = fd.FieldFilter.Filter2.IsCaseSensitive,
                };
            }

            storage.FiltersStorage.Add(filter);
        }

        var serializer = new JsonSerializer
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        // StreamWriter creates or overwrites the file, and disposing both writers flushes the
        // JSON.
        using (var sw = new StreamWriter(fullPath))
        using (JsonWriter writer = new JsonTextWriter(sw))
        {
            serializer.Serialize(writer, storage);
        }
    }

    public static void Deserialize(this RadGridView gridView, string fullPath)
    {
        ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));
        ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(fullPath, nameof(fullPath));

        Storage storage;

        try
        {
            string json;

            using (var sr = new StreamReader(fullPath))
            {
                // The size is checked before reading, so an oversized file leaves the grid
                // unchanged.
                if (sr.BaseStream.Length > MaxDeserializationStreamLength)
                {
                    return;
                }

                json = sr.ReadToEnd();
            }

            // An empty file deserializes to null and returns below. DisallowNull makes an explicit
            // null list throw JsonSerializationException, a JsonException that the catch handles.
            storage = JsonConvert.DeserializeObject<Storage>(json);

            if (storage == null)
            {
                return;
            }
        }
        catch (Exception ex) when (ex is JsonException ||
                                   ex is IOException ||
                                   ex is UnauthorizedAccessException ||
                                   ex is SecurityException)
        {
            // Unreadable or malformed files are ignored, and the current layout stays as it is.
            return;
        }

        // Stored columns are visited by saved DisplayOrder and renumbered from 0, so gaps close
        // up. For example, saved orders 0, 2 and 5, where the order-2 column no longer exists,
        // become display indexes 0 and 1.
        int orderIndex = 0;
        foreach (var proxy in storage.ColumnsStorage.OrderBy(p => p.DisplayOrder))
        {
            // Columns saved but missing from the grid are skipped, and grid columns missing from
            // the file keep their current settings.
            if (gridView.Columns.Any(c => c.UniqueName == proxy.UniqueName))
            {
                var gridColumn = gridView.Columns[proxy.UniqueName];
                gridColumn.DisplayIndex = orderIndex++;
                gridColumn.Width = proxy.Width;
                gridColumn.IsVisible = proxy.IsVisible;
            }
        }
    }
    #endregion
    
    /// <summary>
    /// The JSON shape of the saved layout; the names of the four list properties make up the file
    /// format.
    /// </summary>
    private sealed class Storage
    {
        [JsonProperty(Required = Required.DisallowNull)]
        public List<ColumnStorage> ColumnsStorage { get; set; }

        [JsonProperty(Required = Required.DisallowNull)]
        public List<SortStorage> SortsStorage { get; set; }

        [JsonProperty(Required = Required.DisallowNull)]
        public List<GroupStorage> GroupsStorage { get; set; }

        [JsonProperty(Required = Required.DisallowNull)]
        public List<FilterStorage> FiltersStorage { get; set; }
    }
}
