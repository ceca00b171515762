/*
 * Lets a caller walk and rewrite a filter's row filters through one object that is the session,
 * the builder and the browser. Every browser read rebuilds the list from the filter's current
 * RowFilterList, ANDs each row with the partial filter if one is set, and trims the list to _size
 * rows when _size is positive. The position is moved by the First, Next, Prev and Last reads and
 * reset by Release. CommitFilter writes the built list back on the task queue and then clears the
 * partial filter.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// An edit session on the row filters of a filter (one row filter per line). The browser walks
    /// them; the builder adds a partial filter (e.g. a parent session's complete filter) that every
    /// row filter is ANDed with, and commits the result to the filter.
    /// </summary>
    internal class RowFilterSession : IRowFilterSession, IRowFilterBuilder, IRowFilterBrowser
    {
        private readonly AlarmFilter _filter;
        private readonly ITaskQueue _taskQueue;
        private readonly int _size;
        private string _partialFilter;
        /// <summary>
        /// -1 means before the first row, so the first NextRowFilter returns row 0.
        /// </summary>
        private int _position = -1;

        internal RowFilterSession(AlarmFilter filter, ITaskQueue taskQueue, int size)
        {
            _filter = filter;
            _taskQueue = taskQueue;
            _size = size;
        }

        public IRowFilterBuilder Builder
        {
            get { return this; }
        }

        public IRowFilterBrowser Browser
        {
            get { return this; }
        }

        public short AlarmModelViewHandle { get; set; }

        private List<string> RowFilters
        {
            get
            {
                var rows = _filter.RowFilterList;
                if (!string.IsNullOrWhiteSpace(_partialFilter))
                {
                    // With rows "A" and "B" and partial filter "C", this gives "(A) AND (C)" and
                    // "(B) AND (C)". With no rows the partial filter becomes the only row.
                    rows = rows.Count == 0
                        ? new List<string> { _partialFilter }
                        : rows.Select(row => "(" + row + ") AND (" + _partialFilter + ")").ToList();
                }
                // A _size of zero or less means no limit.
                return _size > 0 ? rows.Take(_size).ToList() : rows;
            }
        }

        public string CompleteFilter
        {
            get
            {
                var rows = RowFilters;
                // A single row comes back unwrapped, several come back as "(A) OR (B)", and an
                // empty list gives an empty string.
                return rows.Count == 1 ? rows[0] : string.Join(" OR ", rows.Select(row => "(" + row + ")"));
            }
        }

        public bool HasMore
        {
            get { return _position + 1 < RowFilters.Count; }
        }

        public string FirstRowFilter
        {
            get { return At(0); }
        }

        public string NextRowFilter
        {
            get { return At(_position + 1); }
        }

        public string PrevRowFilter
        {
            get { return At(_position - 1); }
        }

        public string LastRowFilter
        {
            get { return At(RowFilters.Count - 1); }
        }

        private string At(int position)
        {
            var rows = RowFilters;
            // An out-of-range position returns an empty string and leaves _position as it was, so
            // reading past either end does not move the walk.
            if (position < 0 || position >= rows.Count)
            {
                return string.Empty;
            }
            _position = position;
            return rows[position];
        }

        public bool HasField(string fieldName)
        {
            // Matches the field name as a whole word, ignoring case, followed by =, <, >, ! or
            // LIKE. For example, "Tag = 5" matches "tag", but "MyTag = 5" does not.
            return RowFilters.Any(row => Regex.IsMatch(row, "\\b" + Regex.Escape(fieldName) + "\\s*(=|<|>|!|\\bLIKE\\b)", RegexOptions.IgnoreCase));
        }

        public void SetPartialFilter(string filter)
        {
            _partialFilter = filter;
        }

        public ITask<ICommitFilterArgs> CommitFilter(ICommitFilterArgs args)
        {
            return new IterativeTask<ICommitFilterArgs>(args, _taskQueue, t => Commit(t));
        }

        private IEnumerator<ITask> Commit(IterativeTask<ICommitFilterArgs> task)
        {
            // The rows are joined with newlines, one row filter per line. This includes the
            // partial filter and the size limit.
            var update = _filter.UpdateProperties(FilterModifiedEventArgs.CreateBuilder(_filter).RowFilters(string.Join("\n", RowFilters)).Args);
            yield return update;
            task.Prop1.Result = update.Prop1;
            // The partial filter is cleared only after the update task has been yielded and its
            // result copied.
            _partialFilter = null;
        }

        public ITask Release()
        {
            // Only the walk position is reset, and only when the task runs on the session's queue.
            return new Task(_taskQueue, t => _position = -1);
        }
    }
}
