using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using ArchestrA.Visualization.Controls;

using GalaSoft.MvvmLight.CommandWpf;

using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Represents the view model for the metadata property grid
    /// </summary>
    public class PropertyGridViewModel : ViewModelBase
    {
        /// <summary>
        /// Rapid selection or field changes within 30 ms restart the one-shot timer, so only the
        /// last one triggers a reload.
        /// </summary>
        private const int SelectionUpdateDelayMs = 30;

        private readonly Timer updateTimer;
        private bool isLoading;
        private INotifyPropertyChanged selectedObject;
        private INotifyPropertyChanged[] selectedObjects;
        private object[] internalSelectedObjects;
        private bool isEmpty;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyGridViewModel"/> class.
        /// </summary>
        public PropertyGridViewModel()
        {
            // Created disarmed; Change with an infinite period makes every later start a single
            // firing. The callback runs on a thread-pool thread, not the UI thread.
            this.updateTimer = new Timer(UpdateTimerCallback, this, Timeout.Infinite, Timeout.Infinite);
            this.IsEmpty = true;
        }
        
        /// <summary>
        /// Gets the provided objects for editing
        /// </summary>
        public INotifyPropertyChanged[] SelectedObjects
        {
            get
            {
                return this.selectedObjects;
            }

            set
            {
                // Unsubscribe from events
                if (this.selectedObjects != null)
                {
                    foreach (var entity in this.selectedObjects.OfType<IClientEntity>())
                    {
                        entity.PropertyChanged -= this.SelectedObjectsOnPropertyChanged;
                    }
                }

                this.SetProperty(ref this.selectedObjects, value);

                // Subscribe to new events
                if (this.selectedObjects != null)
                {
                    foreach (var entity in this.selectedObjects.OfType<IClientEntity>())
                    {
                        entity.PropertyChanged += this.SelectedObjectsOnPropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the provides object which exposes the many <see cref="IFieldDefinition" />s as one collection.
        /// </summary>
        public INotifyPropertyChanged SelectedObject
        {
            get
            {
                return this.selectedObject;
            }

            private set
            {
                if (Equals(this.selectedObject, value))
                {
                    return;
                }

                if (this.selectedObject != null)
                {
                    this.selectedObject.PropertyChanged -= this.SelectedObjectOnPropertyChanged;
                }

                this.selectedObject = value;

                if (this.selectedObject != null)
                {
                    this.selectedObject.PropertyChanged += this.SelectedObjectOnPropertyChanged;
                }

                this.OnPropertyChanged(nameof(this.SelectedObject));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is loading.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }

            set
            {
                this.SetProperty(ref this.isLoading, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is empty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.isEmpty;
            }

            set
            {
                this.SetProperty(ref this.isEmpty, value);
            }
        }

        /// <summary>
        /// The type of object and the properties of each object should be the same or similar. The property grid will created a view or adapter
        /// that represents all objects in a single collection. 
        /// </summary>
        public object[] PreSelectedObjects
        {
            get 
            {
                return this.InternalSelectedObjects;
            }

            set 
            {
                this.InternalSelectedObjects = value;
            }
        }

        private object[] InternalSelectedObjects
        {
            get { return this.internalSelectedObjects; }

            set
            {
                // Workaround for PropertyGrid's not updating for items with the same hashes
                // Check in SelectedObjectsChanged will prevent selecting an object that is already selected
                // Add additional check to see if the contents is the same.
                if (this.internalSelectedObjects != value ||
                    (this.internalSelectedObjects != null && this.internalSelectedObjects.Except(value).Any()))
                {
                    // IsLoading is raised before the new array is stored so the view shows the
                    // busy state while the delayed reload is pending.
                    this.OnSelectionChanging();
                    this.internalSelectedObjects = value;

                    if (this.internalSelectedObjects == null || !this.internalSelectedObjects.Any())
                    {
                        this.IsEmpty = true;
                    }

                    // Start dis/loading after a short delay
                    this.updateTimer.Change(PropertyGridViewModel.SelectionUpdateDelayMs, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Clears selection.
        /// </summary>
        public void ResetSelection()
        {
            // Leaves SelectedObjects and its event subscriptions in place, and does not stop a
            // pending timer, which may still reload afterwards.
            this.SelectedObject = null;
            this.internalSelectedObjects = null;
            this.IsEmpty = true;
        }

        private static void UpdateTimerCallback(object state)
        {
            var viewModel = (PropertyGridViewModel)state;

            viewModel.OnSelectionChanged();
        }
        
        /// <summary>
        /// Any field change on a selected entity schedules a full reselection so the difference and
        /// read-only markers are rebuilt.
        /// </summary>
        private void SelectedObjectsOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Restart timer
            this.updateTimer.Change(PropertyGridViewModel.SelectionUpdateDelayMs, Timeout.Infinite);
        }

        private void SelectedObjectOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only handle IClientEntityMutator objects on property setting
            if (!(this.selectedObject is IClientEntityMutator sourceEntity))
            {
                return;
            }

            // Apply changes to all other objects
            foreach (var client in this.SelectedObjects.OfType<IClientEntity>())
            {
                var updateField = client[propertyChangedEventArgs.PropertyName];

                // Missing or read-only fields on an individual item are skipped, so one locked
                // item does not block the edit for the rest.
                if ((updateField == null) || (updateField.GetFieldProperty<bool>("ReadOnly")))
                {
                    continue;
                }

                ((IClientEntityMutator)client).UpdateField(propertyChangedEventArgs.PropertyName, sourceEntity.GetFieldDisplayValue(propertyChangedEventArgs.PropertyName));
            }
        }

        private void OnSelectionChanged()
        {
            var isEmpty = true;
            
            DispatcherHelper.UIDispatcher.Invoke(() => 
            {
                // The whole rebuild runs synchronously on the UI thread because it touches bound
                // properties and event subscriptions.
                this.SelectedObjects = this.InternalSelectedObjects?.OfType<INotifyPropertyChanged>().ToArray();

                var firstObjectInSelection = this.SelectedObjects == null || !this.SelectedObjects.Any()
                ? null
                : this.SelectedObjects.First();

                if (firstObjectInSelection == null)
                {
                    this.IsEmpty = true;
                    this.IsLoading = false;
                    return;
                }
                              
                var newClientEntity = firstObjectInSelection as IClientEntity;
                var proxy = this.SelectedObject as PropertyGridEntityProxy;

                // If not a TorlerenEntity, just use the source
                if (newClientEntity == null)
                {
                    this.SelectedObject = firstObjectInSelection;
                    this.IsEmpty = false;
                    this.IsLoading = false;
                    return;
                }

                // A new proxy is built when the definition or concrete entity type changes;
                // otherwise the existing one is reused to avoid rebuilding the grid rows.
                if ((proxy == null)
                    || (newClientEntity.EntityDefinitionRef != proxy.EntityDefinitionRef)
                    || (proxy.GetClientEntity().GetType() != newClientEntity.GetType()))
                {
                    this.SelectedObject = new PropertyGridEntityProxy(newClientEntity);
                }
                else
                {
                    // Unhooked while overrides are applied so that setting them is not copied back
                    // to every selected entity as a user edit.
                    this.SelectedObject.PropertyChanged -= this.SelectedObjectOnPropertyChanged;
                    proxy.SetClientEntity(newClientEntity);
                    proxy.ClearOverrides();

                    if (this.SelectedObjects.Length > 1)
                    {
                        // Setup proxy based on editor and metadata configuration
                        foreach (var fieldCopy in newClientEntity.EntityDefinition.FieldDefinitions.Where(f => !f.IsHidden))
                        {
                            // Check if values are all the same and add warning text
                            if (this.SelectedObjects.Select(v => (v as IClientEntity)?[fieldCopy.FieldDefinitionRef]?.Value).Distinct().Count() != 1)
                            {
                                proxy.OverrideField(fieldCopy.FieldDefinitionRef, string.Empty);
                                proxy.OverrideField(PropertyMetadataHelper.ToMultiFieldProperty(fieldCopy.FieldDefinitionRef), true);
                            }

                            // If field supports read only, check whether any object is read only
                            if (fieldCopy.FieldPropertyDefinitions.Any(p => p.PropertyName == "ReadOnly"))
                            {
                                // If any single item is read-only, the field is read-only for the
                                // whole selection.
                                var readOnly = this.SelectedObjects.Select(v => (v as IClientEntity)?[fieldCopy.FieldDefinitionRef]?.GetFieldProperty<bool>("ReadOnly") ?? false).Any(r => r);

                                if (readOnly)
                                {
                                    proxy.OverrideField(PropertyMetadataHelper.ToReadOnlyProperty(fieldCopy.FieldDefinitionRef), true);
                                }
                            }
                        }
                    }

                    proxy.NotifyChanges();

                    this.SelectedObject.PropertyChanged += this.SelectedObjectOnPropertyChanged;
                }

                this.IsLoading = false;
                isEmpty = false;
            });
            
            // Slow down fast and frequent selecting of different items. Delay empty property grid flash
            Thread.Sleep(20);
            
            // Show the property grid content
            if (isEmpty == false)
            {
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    this.IsEmpty = false;
                });
            }
        }

        private void OnSelectionChanging()
        {
            // Runs on the UI thread, or is queued there when the setter is called from another
            // thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() => this.IsLoading = true);
        }
    }
}
