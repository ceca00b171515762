namespace JaldeMex.ValraRio.Controls.View
{
    using System.ComponentModel;

    /// <summary>
    /// Contains information for the row selection changing event.
    /// </summary>
    internal class RowSelectionChangingEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RowSelectionChangingEventArgs"/> class.
        /// </summary>
        /// <param name="mode">The selection mode.</param>
        /// <param name="currentRowCount">The current row count.</param>
        /// <param name="newRowCount">The new row count.</param>
        public RowSelectionChangingEventArgs(SelectionMode mode, int currentRowCount, int newRowCount)
        {
            this.Mode = mode;
            this.CurrentRowCount = currentRowCount;
            this.NewRowCount = newRowCount;
        }

        /// <summary>
        /// Gets the selection mode.
        /// </summary>
        public SelectionMode Mode { get; private set; }

        /// <summary>
        /// Gets the current row count.
        /// </summary>
        public int CurrentRowCount { get; private set; }

        /// <summary>
        /// Gets the new row count.
        /// </summary>
        public int NewRowCount { get; private set; }
    }
}
