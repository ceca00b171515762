/*
 * Manages screen profile entities in a document. When exactly one entity is selected, it reuses a
 * cached ScreenProfileViewModel or builds one from the entity's FILEDATA bytes, and exposes it as
 * SelectedProfile. View models are cached by GetKey, and saving or deleting serializes them back
 * into FILEDATA. Refresh and discard empty the cache. When the selected profile's SelectedScreen
 * changes, the property grid is given a combined profile-and-screen object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.ScreenProfiles.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls;

/// <summary>
/// This class is the ViewModel for the ScreenProfileView. It manages the collection of ScreenProfiles.
/// The available/selected expectations are that this view model only manages the selected ScreenProfile as
/// SelectedItem. Thus SelectedProfile on the view model is a projection of the SelectedEntities.
/// We don't really use IList.Item<int>() here.
/// </summary>
internal sealed class ScreenProfilesViewModel : EntityViewModel, IScreenProfileEditor
{
    /// <summary>
    /// Used only when an added entity has no byte array in FILEDATA: its new profile starts with
    /// one default-named 1920x1080 screen.
    /// </summary>
    private static readonly Size defaultScreenResolution = new Size(1920, 1080);

    private readonly IDialogService                     dialogService;
    private readonly CompositionContainer               container;
    private          ScreenProfileViewModel?            selectedProfile;

    /// <summary>
    /// This collection contains all ScreenProfileViewModels that are created. For our navigation experience, we 'resurrect' these profiles.
    /// The key is <see cref="GetKey(JaldeMex.ValraRio.Services.IClientEntity)"/>.
    /// </summary>
    private readonly IDictionary<string, ScreenProfileViewModel> profileViewModels = new Dictionary<string, ScreenProfileViewModel>();

    public ScreenProfilesViewModel(IServiceProvider serviceProvider, IAvailableProjectsViewModel availableProjects)
    : base(serviceProvider, availableProjects)
    {
        // This MEF container fills each new profile view model's imports from the assembly that
        // holds IScrollableViewport. It is disposed together with this view model.
        container = new CompositionContainer(new AssemblyCatalog(typeof(IScrollableViewport).Assembly));
        // The as cast yields null if no IDialogService is registered. The service is used only to
        // report a profile that fails to load.
        dialogService = serviceProvider.GetService(typeof(IDialogService)) as IDialogService;
    }

    public ScreenProfileViewModel? SelectedProfile
    {
        get => selectedProfile;

        private set
        {
            if (selectedProfile != null && selectedProfile.SelectedScreen != null) selectedProfile.PropertyChanged -= OnPropertyChanged;
            SetProperty(ref selectedProfile, value);
            // The subscription lets a change of SelectedScreen on the new profile refresh the
            // property grid through OnPropertyChanged.
            if (value != null) value.PropertyChanged += OnPropertyChanged;
        }
    }

    public bool IsReadOnly => Document == null || Document.Identity.IsReadOnly;

    public override void Refresh()
    {
        // Emptying the cache makes the next selection rebuild each view model from the entity's
        // current FILEDATA.
        profileViewModels.Clear();
        base.Refresh();
    }

    public void SetDirty(ScreenProfileViewModel profile)
    {
        // Flags the entity as modified so that OnSaving serializes its profile into FILEDATA.
        Document.ModifiedEntities.Modify(profile.Entity, true);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) container.Dispose();
    }

    protected override void UpdatePropertyGrid()
    {
        // With no single profile or no screen selected, the grid falls back to the base selection.
        if (SelectedProfile == null || SelectedProfile.SelectedScreen == null)
        {
            base.UpdatePropertyGrid();
            return;
        }

        var combinedEntity    = new CombinedEntity(selectedProfile.Entity, selectedProfile.SelectedScreen);
        PropertyGridViewModel.PreSelectedObjects = new object[] { combinedEntity };
    }

    protected override void OnSelectedItemsChanged()
    {
        ScreenProfileViewModel? viewModel = null;

        // Cast throws InvalidCastException if any selected item is not an IClientEntity.
        var selectedEntities = SelectedItems.Cast<IClientEntity>().ToList();

        // With zero or several entities selected, viewModel stays null and SelectedProfile is
        // cleared.
        if (selectedEntities.Count == 1)
        {
            var entity = selectedEntities[0];
            var key    = GetKey(entity);

            if (profileViewModels.TryGetValue(key, out viewModel))
            {
                if (entity.EditState == EditState.Deleted)
                {
                    // Editing a document that was deleted is tricky business(i.e. endless!), so don't go down this path again.
                    // It should behave like we're creating a new entity
                    profileViewModels.Remove(key);
                    // A deleted entity loses its cached view model, so no profile is shown for it.
                    viewModel = null;
                }
                else { viewModel.Entity = entity; }
            }
            else
            {
                ScreenProfile? profile = null;
                // Only a non-empty byte array is loaded. Missing or empty FILEDATA leaves profile
                // null, so no view model is created and none is cached.
                if (entity["FILEDATA"].Value is byte[] fileData && fileData.Length != 0)
                {
                    try
                    {
                        profile = new ScreenProfile(entity.Id);
                        using var stream = new MemoryStream(fileData);
                        profile.Load(stream);
                    }
                    catch (ScreenProfileSerializationException)
                    {
                        var dialogParameters = new NotificationDialogParameters
                                             {
                                                 Title      = Resources.ScreenProfilesLoadError_Title,
                                                 Text       = string.Format(CultureInfo.CurrentCulture, Resources.ScreenProfilesLoadError_Message, entity["NAME"]),
                                             };
                        dialogService.DisplayNotificationDialog(dialogParameters);
                    }
                }
                if (profile != null) viewModel = CreateScreenProfileViewModel(entity, profile, key);
            }
        }
        // SelectedProfile is set before the base handler runs, so anything the base calls, such as
        // UpdatePropertyGrid, already sees the new profile.
        SelectedProfile = viewModel;

        base.OnSelectedItemsChanged();
    }

    protected override void OnEntityAdded(IClientEntity entity)
    {
        base.OnEntityAdded(entity);

        var key = GetKey(entity);
        // For an added entity, GetKey returns the project-based added key, and the new profile is
        // created with that key rather than the entity id.
        var profile = new ScreenProfile(key);

        // Unlike the selection path, this path loads any byte array, even an empty one. Anything
        // that is not a byte array gets the default screen instead.
        if (entity["FILEDATA"].Value is byte[] fileData)
        {
            using var stream = new MemoryStream(fileData);
            profile.Load(stream);
        }
        else
        {
            profile.Screens.Add(new (profile) { Name = Resources.ScreenProfile_DefaultScreenName, Resolution = defaultScreenResolution }); // We'll go with standard HD
        }

        // The returned view model is not used here; caching it is what lets a later selection pick
        // it up.
        CreateScreenProfileViewModel(entity, profile, key);
    }

    protected override void OnDeleting(ICollection<IClientEntity> entities)
    {
        // Runs after the base handler. Each entity being deleted that is Modified or
        // ExplicitModified first has its profile written to FILEDATA.
        base.OnDeleting(entities);
        // This scenario is triggered when a Profile is renamed. It was Active when this occurred, it would be deleted and then the new profile (same name) added.
        foreach (var entity in entities.Where(e => e.EditState is EditState.Modified or EditState.ExplicitModified)) SaveProfileToEntity(entity);
    }

    protected override void OnSaving(EventArgs e)
    {
        foreach (var entity in Document.ModifiedEntities.GetModifiedEntities().Where(entity => entity.EditState is EditState.Modified or EditState.ExplicitModified)) SaveProfileToEntity(entity);
        // ToList takes a snapshot of the added entities. Each one is serialized and then dropped
        // from the cache under its added-state key, so a later selection loads it from FILEDATA.
        foreach (var entity in Document.ModifiedEntities.GetAddedEntities().ToList())
        {
            SaveProfileToEntity(entity);
            profileViewModels.Remove(GetKey(entity));
        }
        // The base save runs last, so every FILEDATA field is already updated when it proceeds.
        base.OnSaving(e);
    }

    protected override void OnDiscarding(EventArgs e)
    {
        // Dropping cached view models discards any profile edits that were never serialized.
        profileViewModels.Clear();
        base.OnDiscarding(e);
    }

    private static string GetKey(IClientEntity entity)
    {
        // Added entities have no settled id, so their key combines the project name and AddedId;
        // for example, project Plant with AddedId 3 gives Plant_Added3.
        if (entity.EditState == EditState.Added) return string.Format(CultureInfo.InvariantCulture, "{0}_Added{1}", entity.GetProjectName(), entity.AddedId);
        return entity.Id;
    }

    private ScreenProfileViewModel CreateScreenProfileViewModel(IClientEntity entity, ScreenProfile model, string key)
    {
        var profileViewModel = new ScreenProfileViewModel(entity, model, this);
        // Imports are satisfied before the view model is cached. Dictionary.Add throws if the key
        // is already cached.
        container.SatisfyImportsOnce(profileViewModel);
        profileViewModels.Add(key, profileViewModel);

        return profileViewModel;
    }

    private void SaveProfileToEntity(IClientEntity entity)
    {
        // An entity whose profile was never opened has no cached view model, so its FILEDATA stays
        // as it was. Otherwise the profile is saved and its bytes are written into FILEDATA of the
        // view model's own Entity.
        if ( !profileViewModels.TryGetValue(GetKey(entity), out var profileViewModel)) return;
        using var stream = new MemoryStream();
        profileViewModel.ModelObject.Save(stream);
        ((IClientEntityMutator)profileViewModel.Entity).UpdateField("FILEDATA", stream.ToArray());
    }

    private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyGrid is bound to SelectedEntities, but the object is really one of its members.
        if (e.PropertyName == nameof(ScreenProfileViewModel.SelectedScreen)) UpdatePropertyGrid();
    }
}
