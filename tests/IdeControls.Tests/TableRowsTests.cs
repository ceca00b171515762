/*
 * Tests VirtualQueryableEntities, the lazy row source of a table page, against a stub table whose
 * enumeration throws IOException while Down is set, and checks how CollectionChangeAccumulator
 * groups replaced items into runs. The first test installs KeepingContext as the current
 * SynchronizationContext only around the first GetItemAt call, so that is the context the failed
 * load can post its error to. It polls until that error arrives, clears Down, and asks again,
 * expecting every row to load. The second test replaces items at indices 0, 1 and 5 and reads the
 * run that the non-adjacent index closes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using Xunit;

namespace IdeControls.Tests
{
    // The rows of a table page (VirtualQueryableEntities) over a table whose database connection drops for a while.
    public class TableRowsTests
    {
        [Fact]
        public async Task RowsWhoseLoadFailedLoadOnceTheConnectionIsBack()
        {
            // Three rows, so the later wait watches index 2, the last slot.
            var table = new Table(3);
            // The count is set by hand so the list has three slots before any load has run;
            // LoadedItems[2] depends on this.
            var rows = new VirtualQueryableEntities(table, () => null, new EventAggregatorService()) { VirtualItemCount = 3 };

            // The failed load's error ends on the page's dispatcher (here a context that keeps it).
            var dispatcher = new KeepingContext();
            // The caller's context is saved and restored in the finally block, so the test thread
            // is not left on KeepingContext even if GetItemAt throws.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(dispatcher);
            try
            {
                // Down is set before the first request, so the load's enumeration of Contents
                // fails.
                table.Down = true;
                rows.GetItemAt(0);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            // The error arrives on a pool thread, so this polls up to 100 times at 50 ms (about 5
            // s) and stops once one error is queued.
            for (var wait = 0; wait < 100 && dispatcher.Errors.IsEmpty; wait++)
            {
                await Task.Delay(50);
            }

            // Assert.Single also fails if the load posted more than one error. IsType needs
            // exactly IOException, the type Table throws.
            Assert.IsType<IOException>(Assert.Single(dispatcher.Errors));

            table.Down = false;
            // A second request after the connection is back; the rows whose load failed must be
            // fetched again rather than stay empty.
            rows.GetItemAt(0);
            for (var wait = 0; wait < 100 && rows.LoadedItems[2] == null; wait++)
            {
                await Task.Delay(50);
            }

            // Row does not override equality, so this passes only if the very same instances from
            // Table.Rows fill the slots, in order.
            Assert.Equal(table.Rows, rows.LoadedItems.Cast<object>());
        }

        [Fact]
        public void ARowReplacedAwayFromTheRunReportsTheRunItEnds()
        {
            // Rows 0 and 1 replaced as a load stores them, then row 5.
            var replaced = new CollectionChangeAccumulator();
            // Indices 0 and 1 are adjacent, so they build one run together.
            replaced.ReplaceItem(0, "new0", "old0");
            replaced.ReplaceItem(1, "new1", "old1");

            // Index 5 does not continue the run at 0..1, so this call returns that finished run.
            var run = replaced.ReplaceItem(5, "new5", "old5");

            Assert.Equal(new[] { "new0", "new1" }, run.NewItems.Cast<object>());
            Assert.Equal(new[] { "old0", "old1" }, run.OldItems.Cast<object>());
            Assert.Equal(0, run.NewStartingIndex);
        }

        /// <summary>
        /// An empty dynamic object; each instance is distinct only by reference.
        /// </summary>
        private sealed class Row : DynamicObject
        {
        }

        // Runs posted work on the pool and keeps what it throws.
        private sealed class KeepingContext : SynchronizationContext
        {
            /// <summary>
            /// A concurrent queue, because pool threads enqueue while the test thread reads
            /// IsEmpty.
            /// </summary>
            public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

            /// <summary>
            /// Post returns at once and runs the callback on the pool. The catch keeps an exception
            /// from going unhandled on a pool thread, which would end the process.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    this.Errors.Enqueue(e);
                }
            });
        }

        // A table document whose rows cannot be read while Down is set.
        private sealed class Table : IEntityDocument, IEnumerable<DynamicObject>
        {
            public Table(int count)
            {
                // The rows are built once, so every enumeration yields the same instances.
                this.Rows = Enumerable.Range(0, count).Select(i => (DynamicObject)new Row()).ToList();
                // AsQueryable over this object defers to GetEnumerator, so every query over
                // Contents meets the Down check.
                this.Contents = this.AsQueryable();
            }

            /// <summary>
            /// The accessors are empty, so subscribers are dropped and never called.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

            public event EventHandler ModeChanged { add { } remove { } }

            public List<DynamicObject> Rows { get; }

            public bool Down { get; set; }

            public IQueryable<DynamicObject> Contents { get; }

            public IModifiedEntities ModifiedEntities => null;

            /// <summary>
            /// The exception is thrown when enumeration begins, not on the first MoveNext.
            /// </summary>
            public IEnumerator<DynamicObject> GetEnumerator() => this.Down ? throw new IOException("The connection to the database was lost.") : this.Rows.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

            /// <summary>
            /// Any of these members that gets called throws NotSupportedException, which would
            /// surface as a test error.
            /// </summary>
            public string MainProjectName => throw new NotSupportedException();

            public IRepository Repository => throw new NotSupportedException();

            public IEnumerationProvider EnumerationProvider => throw new NotSupportedException();

            public bool CanAddRows => false;

            public IClientEntity CreateDefaultEntity() => throw new NotSupportedException();

            public IDocumentIdentity Identity { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public bool IsDirty { get => false; set => throw new NotSupportedException(); }

            public string DisplayName => throw new NotSupportedException();

            public string CurrentMode { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public bool IsModeAllowed(string newMode) => throw new NotSupportedException();

            public Task<IError> Save() => throw new NotSupportedException();

            public Task Open() => throw new NotSupportedException();

            public Task<IError> Discard() => throw new NotSupportedException();

            public Task<IError> Export(Stream outputStream) => throw new NotSupportedException();

            public Task<IError> Import(Stream inputStream) => throw new NotSupportedException();

            public Task<IError> Validate() => throw new NotSupportedException();

            public void Dispose()
            {
            }
        }
    }
}
