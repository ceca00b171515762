#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JaldeMex.ValraRio.Controls.Generic.Events;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using Telerik.Windows.Data;

#endregion

namespace JaldeMex.ValraRio.Controls
{
	#region

	#endregion

	/// <summary>
	///     A custom virtual queryable collection to deal with large amounts of database entities.
	///     This collection uses custom extensions to combine the where, take, sort, and skip methods that Telerik provides for
	///     SplitQueryableCollections
	///     into one IQueryable to remove multiple enumerations.
	///     The collection also has some custom logic for providing placehold entities before an existing entity has been pushed
	///     to the database.
	/// </summary>
	internal class VirtualQueryableEntities : VirtualQueryableCollectionView
	{
		/// <summary>
		///     The function to create entities placeholders.
		/// </summary>
		private readonly Func<IClientEntity> createEntityFunc;

		/// <summary>
		///     The section document that holds the contents and modified entities that we use to add / update / delete in the
		///     collection.
		/// </summary>
		private readonly IEntityDocument document;
		  
		/// <summary>
		///     Key/value collection of entities in their initial state (memory state the user has not changed).
		/// </summary>
		private readonly IModifiedEntities modifiedEntities;
		/// <summary>
		/// The same queryable that is passed to the base constructor; every count and page query is
		/// built from it, so filters and sorts apply to both.
		/// </summary>
		private readonly IQueryable queryableEntities;

		/// <summary>
		///     The event aggregator service, responsible for sending events.
		/// </summary>
		private readonly IEventAggregatorService eventAggregatorService;

		/// <summary>
		///     An action to call the LoadItems method in the base class
		///     VirtualQueryableCollectionView.
		/// </summary>
		private readonly Action<int, IEnumerable> baseClassLoadItems;

		/// <summary>
		///     A list containing the loaded indexes of the base class item source
		/// </summary>
		private readonly IList<int> baseClassLoadedIndexes;

		/// <summary>
		///     The read-only view of the loaded items.
		/// </summary>
		private readonly ReadOnlyLoadedItems loadedItems;

		/// <summary>
		///     A set containing the loaded item source indexes that have been validated.
		/// </summary>
		private readonly HashSet<int> validLoadedIndexes = new HashSet<int>();

		/// <summary>
		///     Last loading event args, used to handle item replacement in OnItemsLoaded where we need reset events to be replaced
		///     with item replacement events
		/// </summary>
		private LoadingArgs lastLoadingEventArgs;
		/// <summary>
		/// Ranges whose queries are still running. A Reset that arrives while this list is
		/// non-empty is deferred until it drains, and indexes inside these ranges are not requested
		/// again.
		/// </summary>
		private readonly List<LoadingArgs> pendingLoadQueries = new List<LoadingArgs>();
		private readonly object defaultDynamicObject = new DefaultDynamicObject();
		/// <summary>
		/// Set only by AddNewItem, and cleared by CommitNew or CancelNew.
		/// </summary>
		private IClientEntity currentAddEntity;
		private IClientEntity currentEditEntity;
		/// <summary>
		/// Counts property changes seen on placeholder rows since the last commit. The next commit
		/// adds this many fresh placeholders so an empty row stays available.
		/// </summary>
		private int addPlaceholderRowsOnCommitCount;
		/// <summary>
		/// Set just before the virtual count grows, so the next Reset is sent as an append
		/// notification instead of a full reset.
		/// </summary>
		private bool notifyAppendOnNextReset;
		/// <summary>
		/// Collects single-item replacements raised during a load, so they are sent as one
		/// notification once the load has finished.
		/// </summary>
		private readonly CollectionChangeAccumulator collectionChangedArgs = new CollectionChangeAccumulator();
		/// <summary>
		/// Set when a delete succeeds. The refresh waits until OnDeleted so one refresh covers the
		/// whole delete.
		/// </summary>
		private bool refreshOnDeleted;
		/// <summary>
		/// Set when a Reset arrives while loads are pending. While it is set, new loads are
		/// skipped, and one Refresh runs after the last pending query ends.
		/// </summary>
		private bool refreshOnCompletedLoads;
		/// <summary>
		/// Holds the most recent count request so GetVirtualItemCountAsync callers can await the
		/// count already in progress.
		/// </summary>
		private TaskCompletionSource<int> refreshVirtualItemCountTask;

		/// <summary>
		///     Initializes a new instance of the <see cref="VirtualQueryableEntities" /> class. Sets up the necessary collection
		///     properties and private variables.
		/// </summary>
		/// <param name="document">The document.</param>
		/// <param name="createEntityFunc">The function to create entities</param>
		/// <param name="eventAggregator">Event aggregator service, responsible for sending events.</param>
		public VirtualQueryableEntities(IEntityDocument document,
			Func<IClientEntity> createEntityFunc,
			IEventAggregatorService eventAggregator)
			: base(document.Contents, typeof(SCADASystem.IEntity))
		{
			// The base constructor has already used document.Contents, so a null document fails
			// there, before this check runs.
			ThrowHelper.ThrowIfArgumentNull(document, nameof(document));
			ThrowHelper.ThrowIfArgumentNull(createEntityFunc, nameof(createEntityFunc));
			ThrowHelper.ThrowIfArgumentNull(eventAggregator, nameof(eventAggregator));

			// Telerik override the operator (queryableCollection++), we need to use ItemLoaded event instead
			ItemsLoaded += OnItemsLoaded;

			this.document = document;
			this.modifiedEntities = this.document.ModifiedEntities;
			this.createEntityFunc = createEntityFunc;
			this.queryableEntities = this.document.Contents;

			// Reads a private base-class field by name. If the Telerik base class has no such
			// field, construction throws here rather than failing later.
			var loadedIndexesField = typeof(VirtualQueryableCollectionView).GetField("loadedIndexes", BindingFlags.Instance | BindingFlags.NonPublic);
			ThrowHelper.ThrowIfArgumentNull(loadedIndexesField, "loadedIndexes");
			this.baseClassLoadedIndexes = (IList<int>)loadedIndexesField.GetValue(this);

			// Exposes only indexes in validLoadedIndexes. Other slots read as null, which
			// GetItemAt treats as "not loaded yet".
			this.loadedItems = new ReadOnlyLoadedItems((IList)this.SourceCollection, this.validLoadedIndexes);

			// A private base method reached by reflection. Exceptions it throws arrive wrapped in
			// TargetInvocationException.
			var loadItemsMethod = typeof(VirtualQueryableCollectionView).GetMethod("LoadItems", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(IEnumerable) }, null);
			ThrowHelper.ThrowIfArgumentNull(loadItemsMethod, "LoadItems");
			this.baseClassLoadItems = (startIndex, items) => loadItemsMethod.Invoke(this, new object[] { startIndex, items });

			this.eventAggregatorService = eventAggregator;
			ThrowHelper.ThrowIfArgumentNull(this.eventAggregatorService, nameof(this.eventAggregatorService));
		}

		/// <summary>
		///     A read-only collection of items loaded. Only the validated loaded indexes of the
		///     source collection are exposed.
		/// </summary>
		public IList LoadedItems
		{
			get { return this.loadedItems; }
		}

		/// <summary>
		///     Expose the protected ItemCount property.
		/// </summary>
		public override int ItemCount
		{
			get { return this.VirtualItemCount; }
		}

		/// <summary>
		///     Gets the current add item.
		/// </summary>
		/// <value>The current add item.</value>
		public override object CurrentAddItem
		{
			get { return this.currentAddEntity; }
		}

		/// <summary>
		///     Gets the current edit item.
		/// </summary>
		/// <value>The current edit item.</value>
		public override object CurrentEditItem
		{
			get { return this.currentEditEntity; }
		}

		/// <summary>
		///     Gets a value indicating whether CancelEdit is allowed.
		/// </summary>
		public override bool CanCancelEdit
		{
			get { return true; }
		}

		/// <summary>
		///     Gets a value indicating whether add new related rows are enabled.
		/// </summary>
		public override bool CanAddNew
		{
			get { return this.document.CanAddRows; }
		}

		/// <summary>
		///     Gets a value indicating whether add new related rows are enabled.
		/// </summary>
		public override bool CanAddNewItem
		{
			get { return this.document.CanAddRows; }
		}

		/// <summary>
		///     Gets a value indicating whether the Remove (delete item) method should be enabled.
		/// </summary>
		public override bool CanRemove
		{
			get { return true; }
		}

		internal bool IsFiltered
		{
			// A non-null but empty descriptor collection counts as not filtered.
			get { return this.FilterDescriptors != null && this.FilterDescriptors.Count > 0; }
		}

		/// <summary>
		///     Expose the overridden InternalCount property.
		/// </summary>
		protected override int InternalCount
		{
			get { return this.VirtualItemCount; }
		}

		/// <summary>
		///     Asynchronously gets the count of items in the query combining the where, take, sort and skip operation into one
		///     IQueryable.
		/// </summary>
		/// <returns>The count of items in the query.</returns>
		public async Task<int> RefreshVirtualItemCount()
		{
			// Stored before the await, so a caller arriving mid-count gets this pending task
			// instead of starting a second count.
			var refreshTask = this.refreshVirtualItemCountTask = new TaskCompletionSource<int>();

			int count;
			try
			{
				count = await this.GetCountAsync();
			}
			catch (Exception ex)
			{
				refreshTask.TrySetException(ex);
				throw;
			}

			// Refreshing virtual item count triggers the refresh of the MasterDataGridControl.
			// But when VirtualItemCount and count are the same and greater than 0, RefreshVirtualItemCount will not trigger the refresh of the currently loaded item, which renders incorrect MasterDataGrid UI.
			if (this.VirtualItemCount != count)
			{
				this.SetVirtualItemCount(count);
				// SetVirtualItemCount has already queued GetItemAt(0) on the dispatcher.
				// Completing the task through the dispatcher as well lets that queued work run
				// first.
				await DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() =>
				{
					refreshTask.SetResult(count);
				}));
			}
			else
			{
				// When the count is unchanged, no reset is raised, so an explicit Refresh is
				// needed to reload the visible rows. A count of zero has nothing to reload.
				if (this.VirtualItemCount != 0)
				{
					this.Refresh();
				}
				refreshTask.SetResult(count);
			}

			return count;
		}

		public Task<int> GetVirtualItemCountAsync()
		{
			// Only the first call starts a count. Later calls return the last task, even a
			// completed one, until the next RefreshVirtualItemCount replaces it.
			if (this.refreshVirtualItemCountTask == null)
			{
				return this.RefreshVirtualItemCount();
			}

			return this.refreshVirtualItemCountTask.Task;
		}

		/// <summary>
		///     Clears the entities and invalidates the loaded indexes.
		/// </summary>
		public void ClearItems()
		{
			this.Clear();
			// Goes through SetVirtualItemCount so loaded rows are reset when the count was
			// non-zero.
			this.SetVirtualItemCount(0);
		}

		/// <summary>
		///     Ends the multi row edit.
		/// </summary>
		/// <param name="virtualItemCountIncrease">The virtual item count increase.</param>
		public void OnEndMultiRowEdit(int virtualItemCountIncrease = 0)
		{
			this.AddPlaceholderRowsIfNeeded(virtualItemCountIncrease);
		}

		public void OnDeleting()
		{
		}

		public void OnDeleted()
		{
			if (this.refreshOnDeleted)
			{
				this.refreshOnDeleted = false;
				this.Refresh();
			}
		}

		/// <summary>
		///     Commits the new related row.
		/// </summary>
		public IClientEntity AddNewAndCommit(bool deferVirtualItemCountUpdate)
		{
			// Returns null when rows cannot be added; callers must handle a null result.
			if (!this.CanAddNew)
			{
				return null;
			}

			var newEntity = this.createEntityFunc();

			// The entity goes into the modified set as a placeholder rather than through
			// AddNewItem, so currentAddEntity is left as it is.
			this.modifiedEntities.AddPlaceholder(newEntity);

			// Edits to this row increment addPlaceholderRowsOnCommitCount while its EditState is
			// Placeholder.
			newEntity.PropertyChanged += this.LoadedItemOnPropertyChanged;

			// Callers adding many rows defer the count change and apply it once, for example
			// through OnEndMultiRowEdit(n).
			if (!deferVirtualItemCountUpdate)
			{
				this.AppendVirtualItemCount(1);
			}

			return newEntity;
		}

		/// <summary>
		///     Begins the add new item.
		/// </summary>
		/// <returns>The new item.</returns>
		public override object AddNew()
		{
			if (!this.CanAddNew)
			{
				return null;
			}
			return this.AddNewItem(this.createEntityFunc());
		}

		/// <summary>
		///     Begins the add new item. This is typically done by adding an item to the user interface.
		/// </summary>
		/// <param name="newItem">The new item.</param>
		/// <returns>The new item that was added or null if the collection does not support adding.</returns>
		public override object AddNewItem(object newItem)
		{
			if (!this.CanAddNewItem)
			{
				return null;
			}

			if (newItem is IClientEntity newClientEntity)
			{
				// Edge condition where an child entity is trying to add a placeholder before the parent entity is pushed to the database
				this.currentAddEntity = newClientEntity;
			}

			return base.AddNewItem(newItem);
		}

		/// <summary>
		///     Commits the new row.
		/// </summary>
		public override void CommitNew()
		{
			if (!this.CanAddNewItem)
			{
				return;
			}

			// The row count grows by one even when there is no current add entity.
			if (this.currentAddEntity != null)
			{
				this.modifiedEntities.Add(this.currentAddEntity);
				this.currentAddEntity = null;
			}

			this.AppendVirtualItemCount(1);
		}

		/// <summary>
		///     Ends the adding a new item and discards it.
		/// </summary>
		public override void CancelNew()
		{
			this.currentAddEntity = null;
		}

		/// <summary>
		///     Set the current edit item.
		/// </summary>
		/// <param name="item">The item to set as current edit item.</param>
		public override void EditItem(object item)
		{
			if (!(item is IClientEntity entity))
			{
				return;
			}

			this.currentEditEntity = entity;
		}

		/// <summary>
		///     Commits the changes to the current item under edit - and clears it. Or begins a new edit action over the provided
		///     item or clears it.
		/// </summary>
		public override void CommitEdit()
		{
			if (this.currentEditEntity != null)
			{
				this.currentEditEntity = null;

				this.AddPlaceholderRowsIfNeeded();
			}
		}

		/// <summary>
		///     Ends the editing of the item under edit and discards its value, or begins the editing of the provided item.
		/// </summary>
		public override void CancelEdit()
		{
			this.currentEditEntity = null;
		}

		/// <summary>
		///     Deletes the specified item.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		public override void Remove(object item)
		{
			if (!(item is IClientEntity entity))
			{
				return;
			}

			// Only a delete the modified set accepts is followed by a replacement placeholder,
			// which keeps the visible row count steady.
			if (this.modifiedEntities.Delete(entity))
			{
				this.modifiedEntities.AddPlaceholder(this.createEntityFunc());
				this.refreshOnDeleted = true;
			}
		}

		/// <summary>
		///     Gets the item at the specified index. If the collection contains null items they are not raised and null is
		///     returned.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The item at the specified index.</returns>
		public override object GetItemAt(int index)
		{
			// Converts a page-relative index to a source index, for example page 2 of size 50 with
			// index 3 gives 103.
			if (this.IsPaged)
			{
				index = (this.PageIndex * this.PageSize) + index;
			}

			// The item at the provided index should be loaded (this was requested by Telerik through the ItemsLoading event),
			// if it is not there is an error and we want to retrigger loading starting at this index.
			object item = this.LoadedItems[index];
			if (item == null)
			{
				this.LoadItemsStartingAtIndex(index);

				item = this.queryableEntities.ElementType == typeof(DynamicObject) ? this.defaultDynamicObject : null;
			}

			return item;
		}

		/// <summary>
		///     Raises CollectionChanged event.
		/// </summary>
		/// <param name="args">Event arguments.</param>
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			if (args == null)
			{
				return;
			}

			// A Reset discards all loaded rows, so valid indexes are cleared and every loaded
			// entity is unsubscribed.
			if (args.Action == NotifyCollectionChangedAction.Reset)
			{
				if (this.pendingLoadQueries.Any())
				{
					// Resetting in the middle of a load would let stale results land at wrong
					// indexes, so one Refresh is owed once the loads end.
					this.refreshOnCompletedLoads = true;
					return;
				}

				if (this.notifyAppendOnNextReset)
				{
					this.notifyAppendOnNextReset = false;
					args = new NotifyCollectionAppendedEventArgs();
				}

				if (this.validLoadedIndexes.Count > 0)
				{
					// Only marks a request in progress when rows were actually loaded before this
					// reset.
					this.IsRequestingItems = true;
				}

				this.validLoadedIndexes.Clear();
				foreach (var clientEntity in this.OfType<IClientEntity>())
				{
					clientEntity.PropertyChanged -= this.LoadedItemOnPropertyChanged;
				}
			}
			else
			{
				IList oldItems = null, newItems = null;
				// Move notifications are skipped here, so moved items keep their subscription.
				if (args.Action != NotifyCollectionChangedAction.Move)
				{
					oldItems = args.OldItems;
					newItems = args.NewItems;
				}

				if (oldItems != null)
				{
					// Placeholders keep their handler when removed, so edits to them still count
					// toward new placeholders on commit.
					foreach (IClientEntity oldItem in oldItems.OfType<IClientEntity>().Where(e => e.EditState != EditState.Placeholder))
					{
						oldItem.PropertyChanged -= this.LoadedItemOnPropertyChanged;
					}
				}

				if (newItems != null)
				{
					foreach (var newItem in newItems.OfType<IClientEntity>())
					{
						newItem.PropertyChanged += this.LoadedItemOnPropertyChanged;
					}
				}

				// we don't want a refresh when we load items at an index with missing items, because
				// this triggers another load, which calls into this function and might trigger another refresh if
				// there were missing entities in the newly loaded entities. We start to recursively load entities.
				// If we don't do a refresh at this point it gets sorted itself out - the new items are loaded into the collection
				// at the correct indexes so the control refreshes itself,
				// leaving the collection with no missing items at all
				if (this.lastLoadingEventArgs != null &&
					args.Action == NotifyCollectionChangedAction.Replace
					&& args.NewItems.Count == 1)
				{
					var replaceItemArgs = this.collectionChangedArgs.ReplaceItem(args.OldStartingIndex, args.NewItems[0], args.OldItems[0]);
					if (replaceItemArgs != null)
					{
						base.OnCollectionChanged(replaceItemArgs);
					}

					return;
				}
			}

			base.OnCollectionChanged(args);
		}

		protected override void OnFilterDescriptorsChanged()
		{
			base.OnFilterDescriptorsChanged();

			// Fire-and-forget: a new filter changes how many rows match, so the count is
			// recomputed.
			this.RefreshVirtualItemCount().Ignore();
		}

		/// <summary>
		///     Asynchronously gets the data in the provided query.
		/// </summary>
		/// <param name="query">The query containing the data.</param>
		/// <returns>a task that contains the data.</returns>
		private static async Task<IList> LoadDataAsync(IQueryable query)
		{
			// Enumerates the query on a pool thread so the database read does not block the UI
			// thread.
			return await Task.Run(() => query.ToIList());
		}

		/// <summary>
		///     Asynchronously gets the count of items for the query combining the where, take, sort and skip operation into one
		///     IQueryable.
		/// </summary>
		/// <returns>The count of items for the query.</returns>
		private async Task<int> GetCountAsync()
		{
			// Counts only with the filters applied; sort and paging do not change the count.
			var query = this.queryableEntities.SplitWhere(this.FilterDescriptors);

			this.eventAggregatorService.Send(new WorkStartedEvent { Scope = WorkScope.Local, Sender = this });

			// Runs the count off the UI thread. Started and finished events bracket it for the
			// busy indicator.
			int count;
			try
			{
				count = await Task.Run(() => query.Count());
			}
			finally
			{
				this.eventAggregatorService.Send(new WorkFinishedEvent { Scope = WorkScope.Local, Sender = this });
			}

			return count;
		}

		/// <summary>
		///     Loads the items starting at provide index.
		/// </summary>
		/// <param name="index">The index.</param>
		private void LoadItemsStartingAtIndex(int index)
		{
			// Nothing to do for an index out of range, already loaded, or already being fetched.
			if (index < 0 || // the request is for an index outside the source collection
				index >= this.LoadedItems.Count ||
				this.validLoadedIndexes.Contains(index) || // the request is for a valid loaded index (not a null item)
				this.IsLoadForIndexPending(index)) // we are already loading
			{
				return;
			}

			this.IsRequestingItems = true;

			// usually we want to load after the item at the index, except at the end of the collection, then we want to load before index
			var unit = 1;
			var currentIndex = index + 1;
			if (index > 0)
			{
				// load before the index when the index is the last element
				if (currentIndex == this.LoadedItems.Count ||
					this.validLoadedIndexes.Contains(currentIndex))
				{
					unit = -1;
				}
			}

			var itemCount = 0;

			// search outwards from the index (in either direction) to find a range of continuous (null) elements,
			// the length of the contiguous range is limited by the 'LoadSize'
			do
			{
				itemCount++;
				currentIndex = index + (itemCount * unit);
			}
			// currentIndex > 0 keeps index 0 out of a backward range.
			while (itemCount < this.LoadSize &&
					currentIndex > 0 &&
					currentIndex < this.LoadedItems.Count &&                        // make sure we don't exceed the ItemSource.Count
					!this.validLoadedIndexes.Contains(currentIndex) &&              // exit if we have already loaded this item
					!this.IsLoadForIndexPending(currentIndex)); // exit if we are already loading this item

			// Going backward, currentIndex is one past the last null slot, so the range starts one
			// after it.
			var startIndex = unit == 1 ? index : currentIndex + 1;

			// trigger the Telerik datagrid ItemLoading event
			this.OnItemsLoading(this, new LoadingArgs(startIndex, itemCount));
		}

		private bool IsLoadForIndexPending(int index)
		{
			// StartIndex is inclusive and StartIndex + ItemCount is exclusive.
			return this.pendingLoadQueries.Any(x => index >= x.StartIndex && index < x.StartIndex + x.ItemCount);
		}

		/// <summary>
		///     Loaded items on property changed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="propertyChangedEventArgs">
		///     The <see cref="PropertyChangedEventArgs" /> instance containing the event data.
		/// </param>
		private void LoadedItemOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// If user is changing the EditState in the call stack, we are not changing it.
			if (propertyChangedEventArgs.PropertyName == nameof(IClientEntity.EditState))
			{
				return;
			}

			var entity = (IClientEntity)sender;
			// Each edited placeholder is owed a replacement placeholder at the next commit.
			if (entity.EditState == EditState.Placeholder)
			{
				this.addPlaceholderRowsOnCommitCount++;
			}

			// OriginalEntity should be marked as modified, because it is not modifying against its current state. 
			this.modifiedEntities.Modify(entity, false);
		}

		/// <summary>
		///     Called when [items loading].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="args">
		///     The <see cref="LoadingArgs" /> instance containing the event data.
		///     it contains the start index and item count, I.E if items are loaded at  24 and are 3 long, all queries
		///     would be sorted first, then we would take indexes 24-27
		/// and there would be no continuous ranges so it wont repeat  like that when there are continuous blocks of items
		/// </param>
		private async void OnItemsLoading(object sender, LoadingArgs args)
		{
			// A refresh is already owed, which will reload everything, so this range is not
			// fetched.
			if (this.refreshOnCompletedLoads)
			{
				return;
			}

			this.eventAggregatorService.Send(new WorkStartedEvent { Scope = WorkScope.Local, Sender = this });

			// Registered before the await, so requests made while the query runs see this range as
			// pending.
			this.pendingLoadQueries.Add(args);

			// Filter, sort, skip and take are composed into one query, so only the requested range
			// is read.
			IList loadedData;
			try
			{
				loadedData = (IList)await LoadDataAsync(
					this.queryableEntities.SplitWhere(this.FilterDescriptors)
						.Sort(this.SortDescriptors)
						.Skip(args.StartIndex)
						.Take(args.ItemCount));
			}
			catch
			{
				this.pendingLoadQueries.Remove(args);
				this.CheckRefreshOnCompletedLoads();
				throw;
			}

			this.pendingLoadQueries.Remove(args);

			// The datagrid may have requested data in an area that has high number of changes, we don't have to handle processing the entity changes, because we are refreshing the data grid 
			if (this.CheckRefreshOnCompletedLoads())
			{
				return;
			}

			// Marks that the replace notifications raised by the next LoadItems call belong to
			// this load.
			this.lastLoadingEventArgs = args;

			this.IsRequestingItems = true;
			// LoadItems raises collection changes and then ItemsLoaded, so OnCollectionChanged and
			// OnItemsLoaded run before this returns.
			this.baseClassLoadItems(args.StartIndex, loadedData);

			// A Reset may have been raised while LoadItems ran.
			this.CheckRefreshOnCompletedLoads();
		}

		/// <summary>
		///     Called when [items loaded].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="args">The <see cref="VirtualQueryableCollectionViewItemsLoadedEventArgs" /> instance containing the event data.</param>
		private void OnItemsLoaded(object sender, VirtualQueryableCollectionViewItemsLoadedEventArgs args)
		{
			this.IsRequestingItems = false;
			// Clearing the base list of loaded indexes makes the base class load again rather than
			// reuse its own bookkeeping; validLoadedIndexes is the record used here.
			this.baseClassLoadedIndexes.Clear();  // not setting IsRealizingItems = false because we need to get another collection change event

			var startIndex = args.StartIndex;
			foreach (var item in args.Items)
			{
				this.validLoadedIndexes.Add(--startIndex);
			}

			// The datagrid may have requested more data in a running query, we don't want to process the entity changes
			if (this.CheckRefreshOnCompletedLoads())
			{
				return;
			}

			// Sends the replacements accumulated during this load as one notification.
			var collectionChangedEventArgs = collectionChangedArgs.CreateEventArgs();
			if (collectionChangedEventArgs != null)
			{
				base.OnCollectionChanged(collectionChangedEventArgs);
				collectionChangedArgs.Clear();
			}

			if (this.lastLoadingEventArgs != null && startIndex == args.StartIndex)
			{
				// remove because we removed a range of items in OnCollectionChanged
				this.lastLoadingEventArgs = null;
			}

			// Pairs with the WorkStartedEvent sent when the load began.
			this.eventAggregatorService.Send(new WorkFinishedEvent { Scope = WorkScope.Local, Sender = this });
		}

		/// <summary>
		/// Returns true whenever a refresh is owed, telling callers to stop processing. The Refresh
		/// itself runs only once no query is pending.
		/// </summary>
		private bool CheckRefreshOnCompletedLoads()
		{
			if (this.refreshOnCompletedLoads)
			{
				if (!this.pendingLoadQueries.Any())
				{
					this.refreshOnCompletedLoads = false;
					// Balances the started event of the load whose own finished event was skipped
					// by the early return.
					this.eventAggregatorService.Send(new WorkFinishedEvent { Scope = WorkScope.Local, Sender = this });
					this.Refresh();
				}

				return true;
			}

			return false;
		}

		/// <summary>
		///     Sets the virtual item count, resetting the loaded items cache if the value has changed.
		/// </summary>
		/// <param name="value">The new value.</param>
		private void SetVirtualItemCount(int value)
		{
			// An unchanged count triggers no reset and no reload.
			if (this.VirtualItemCount == value)
			{
				return;
			}

			// Forces a collection change so the cached rows are dropped before the count changes.
			if (this.LoadedItems.Count > 0)
			{
				// force collection change and clear current items
				this.ResetItems(0, 1);
			}

			this.VirtualItemCount = value;

			// Telerik required fix: work-around for telerik issue, if Master Data Grid has a vertical scroll bar,
			// it will scroll up an undesired second row whenever an item is added in the root level Master DataGrid.
			// Requesting the first item on the dispatcher reloads the objects after the ItemCount has been set up.
			if (value > 0)
			{
				// Queued, so the first row is requested only after the new count has taken effect
				// in the grid.
				DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() =>
				{
					this.GetItemAt(0);
				}));
			}
		}

		/// <summary>
		///     Increments the virtual item count and sets the notify append flag if 1 item added.
		/// </summary>
		/// <param name="increment">The virtual item count increment.</param>
		private void AppendVirtualItemCount(int increment)
		{
			// Set before the count changes, because the reset that follows consumes it.
			this.notifyAppendOnNextReset = true;

			this.SetVirtualItemCount(this.VirtualItemCount + increment);
		}

		/// <summary>
		///     Adds the placeholder rows if needed.
		/// </summary>
		/// <param name="virtualItemCountIncrease">The virtual item count increase.</param>
		/// <remarks>
		///     Currently telerik datagrids don't have a method to add one item at a time, only shows the last item (Commit New
		///     Row, Edit Row, Cancel Row).
		/// </remarks>
		private void AddPlaceholderRowsIfNeeded(int virtualItemCountIncrease = 0)
		{
			// Example: an increase of 2 with 3 edited placeholders adds 3 placeholders and grows
			// the count by 5.
			var virtualItemCountChange = virtualItemCountIncrease + this.addPlaceholderRowsOnCommitCount;
			if (this.addPlaceholderRowsOnCommitCount > 0)
			{
				// We have to add placeholders for each placeholder we have edited.
				for (var i = 0; i < this.addPlaceholderRowsOnCommitCount; i++)
				{
					this.modifiedEntities.AddPlaceholder(this.createEntityFunc());
				}

				this.addPlaceholderRowsOnCommitCount = 0;
			}

			// A change of zero or less leaves the count and the append flag untouched.
			if (virtualItemCountChange > 0)
			{
				this.AppendVirtualItemCount(virtualItemCountChange);
			}
		}

		/// <summary>
		///     A default dynamic object that is applied to null items.
		/// </summary>
		private sealed class DefaultDynamicObject : DynamicObject
		{
			/// <summary>
			/// Every member read succeeds with an empty string, so no binding errors appear for
			/// unloaded dynamic rows.
			/// </summary>
			public override bool TryGetMember(GetMemberBinder binder, out object result)
			{
				result = string.Empty;
				return true;
			}
		}

		/// <summary>
		///     Sets the start index and item count in a load range event.
		/// </summary>
		private sealed class LoadingArgs
		{
			public LoadingArgs(int startIndex, int itemCount)
			{
				this.StartIndex = startIndex;
				this.ItemCount = itemCount;
			}

			/// <summary>
			///     Gets the start index.
			/// </summary>
			/// <value>The start index.</value>
			public int StartIndex { get; private set; }

			/// <summary>
			///     Gets the item count.
			/// </summary>
			/// <value>The item count.</value>
			public int ItemCount { get; private set; }
		}
	}
}
