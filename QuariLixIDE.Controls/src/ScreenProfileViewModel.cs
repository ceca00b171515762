using ArchestrA.Visualization.Controls;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services;
using JaldeMex.ScreenProfiles.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class ScreenProfileViewModel : ViewModelBase, IPartImportsSatisfiedNotification
    {
        private readonly IList<ScreenViewModel> screens;
        private ScreenViewModel selectedScreen;
        private ICommand addScreenCommand;
        private ICommand deleteScreenCommand;
        private List<ScreenViewModel> positionedScreens;

        /// <summary>
        /// Constructor for ScreenProfileViewModel
        /// </summary>
        /// <param name="entity">Parent entity</param>
        /// <param name="model">Data the VM is wrapping</param>
        /// <param name="editor">Screen profile editor</param>
        /// <exception cref="ArgumentNullException">Argument is null</exception> 
        public ScreenProfileViewModel(IClientEntity entity, ScreenProfile model, IScreenProfileEditor editor)
        {
            ThrowHelper.ThrowIfArgumentNull(entity, nameof(entity));
            ThrowHelper.ThrowIfArgumentNull(model, nameof(model));
            ThrowHelper.ThrowIfArgumentNull(editor, nameof(editor));

            this.Entity = entity;
            this.ModelObject = model;
            this.Editor = editor;
            this.screens = new ObservableCollection<ScreenViewModel>(this.ModelObject.Screens.Select(s => new ScreenViewModel(s, this)));
            this.SelectedScreen = this.Screens.FirstOrDefault();
            UpdateScreenCoordinates();
            this.NamingService = new ScreenNamingService(n => this.Screens.All(p => !string.Equals(p.ScreenName, n, StringComparison.CurrentCultureIgnoreCase)));
            this.ScrollInfo = new ScreenScrollInfo(this);
        }

        /// <summary>
        /// Screens
        /// </summary>
        public ICollection<ScreenViewModel> Screens
        {
            get { return this.screens; }
        }

        /// <summary>
        /// Screen in the upper-left corner of the layout
        /// </summary>
        public ScreenViewModel Primary
        {
            get { return this.screens.FirstOrDefault(); }

            set
            {
                if (value == this.screens.FirstOrDefault())
                {
                    return;
                }

                // The model's primary is set before the move to index 0. After the move, Primary
                // returns value, so the guard short-circuits any later set to the same screen.
                this.ModelObject.Primary = value.ModelObject;
                this.screens.Move(this.screens.IndexOf(value), 0);
            }
        }

        /// <summary>
        /// Screen that is selected in the tree view and selected on the layout
        /// </summary>
        public ScreenViewModel SelectedScreen
        {
            get { return this.selectedScreen; }

            set
            {
                if (this.selectedScreen == value)
                {
                    return;
                }

                this.selectedScreen = value;
                if (this.selectedScreen != null)
                {
                    // The linked-screen view of the newly selected screen is refreshed because
                    // relationships may have changed since it was last shown.
                    this.selectedScreen.LinkedScreens.Refresh();
                }

                this.OnPropertyChanged("SelectedScreen");
            }
        }

        /// <summary>
        /// Maximum name length
        /// </summary>
        public int MaxNameLength
        {
            get { return this.NamingService.MaxNameLength; }
        }

        /// <summary>
        /// Lambda that determines if a given character is in the allowed set
        /// </summary>
        public Func<char, bool> ValidateNameCharacter
        {
            get { return this.NamingService.IsValidCharacter; }
        }

        /// <summary>
        /// Screen profile editor that contains the view model
        /// </summary>
        public IScreenProfileEditor Editor { get; private set; }

        [Import]
        public IScrollableViewport Viewport { get; internal set; }

        /// <summary>
        /// Add a screen
        /// </summary>
        public ICommand AddScreenCommand
        {
            get
            {
                return RelayCommand.Create(ref this.addScreenCommand, () =>
                {
                    var screen = new Screen(this.ModelObject) { Resolution = this.SelectedScreen.Resolution, Name = this.NamingService.GenerateDefaultName(Resources.ScreenProfile_NewScreenName) };
                    // The preferred spot for the new screen is directly to the right of the
                    // selected screen, with the same size and top edge. For example, a selected
                    // screen at (0,0) that is 1920 wide gives an area at (1920,0).
                    var screenArea = new Rect(this.SelectedScreen.Offset + new Vector(screen.Resolution.Width, 0), screen.Resolution);
                    if (this.Screens.Any(s => ScreenRelationship.IsOverlapping(screenArea, s.Area)))
                    {
                        // If that spot is taken, the new screen is placed on the selected screen's
                        // own offset. The selected screen, and anything pushed by it, then shifts
                        // to make room.
                        screenArea.Location = this.SelectedScreen.Offset;
                        this.MoveOverlappedScreen(this.SelectedScreen, ScreenRelationshipDirection.Left, ref screenArea);
                    }

                    this.ModelObject.Screens.Add(screen);
                    var screenViewModel = new ScreenViewModel(screen, this) { Offset = screenArea.TopLeft };
                    this.Screens.Add(screenViewModel);
                    // The order matters. Relationships must be rebuilt for the new layout before
                    // clusters are found. Snapping then joins any clusters that were split, and
                    // only after that are coordinates normalised to the primary at (0,0).
                    UpdateScreenRelationships();
                    SnapOrphanedScreens();
                    UpdateScreenCoordinates();
                    this.ScrollInfo.Refresh();
                    // The pan target uses the scaled values, so it reads them only after
                    // UpdateScreenCoordinates has settled the final offset.
                    this.Viewport.PanTo(new Rect(screenViewModel.ScaledOffset, screenViewModel.ScaledSize));
                    this.SelectedScreen = screenViewModel;
                    this.Editor.SetDirty(this);
                },
                () => !this.Editor.IsReadOnly && this.Screens.Count < 20);
            }
        }

        /// <summary>
        /// Delete a screen
        /// </summary>
        public ICommand DeleteScreenCommand
        {
            get
            {
                return RelayCommand.Create(ref this.deleteScreenCommand, () =>
                {
                    // Get Ordered neighbors from delete screen before it is removed
                    List<ScreenViewModel> relocatedScreens = GetOrderedNeighbors(this.SelectedScreen.Neighbors.ToList(), this.SelectedScreen, this.SelectedScreen.Area, true);

                    // Links that point at the screen are removed before the screen itself.
                    // Otherwise GetScreenClusters would look up a neighbour that is no longer in
                    // Screens, and Single would throw.
                    RemoveRelationshipsTo(this.SelectedScreen);
                    this.ModelObject.Screens.Remove(this.SelectedScreen.ModelObject);
                    this.Screens.Remove(this.SelectedScreen);
                    SnapOrphanedScreens();
                    this.SelectedScreen = relocatedScreens.First();
                    this.ScrollInfo.Refresh();
                    this.Viewport.PanTo(new Rect(this.SelectedScreen.ScaledOffset, this.SelectedScreen.ScaledSize));
                    Editor.SetDirty(this);
                },
                () => !this.Editor.IsReadOnly && !this.SelectedScreen.IsPrimary);
            }
        }

        /// <summary>
        /// Parent entity
        /// </summary>
        internal IClientEntity Entity { get; set; }

        /// <summary>
        /// Underlying screen profile model
        /// </summary>
        internal ScreenProfile ModelObject { get; private set; }

        /// <summary>
        /// Screem scroll information
        /// </summary>
        internal ScreenScrollInfo ScrollInfo { get; private set; }

        /// <summary>
        /// Retrieves the naming service
        /// </summary>
        internal INamingService NamingService { get; private set; }

        /// <summary>
        /// Event handler called when imports have been satisfied
        /// </summary>
        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            // ScrollInfo is created in the constructor, but the Viewport is only there after MEF
            // imports are satisfied, so the two are connected here.
            this.Viewport.ScrollInfo = this.ScrollInfo;
        }

        /// <summary>
        /// Get the set of corner points for a list of view models
        /// </summary>
        /// <param name="screens">List of view model</param>
        /// <returns>Collection of corner points</returns>
        internal static ICollection<Point> GetCornerPoints(IEnumerable<ScreenViewModel> screens)
        {
            return screens.SelectMany(s => new[] { s.Area.TopLeft, s.Area.TopRight, s.Area.BottomRight, s.Area.BottomLeft }).Distinct().ToList();
        }

        /// <summary>
        /// Repositions all the screens based on a reference screen
        /// </summary>
        /// <param name="referenceScreen">Screen that has been resized</param>
        /// <param name="oldArea">Old size and location of reference screen</param>
        internal void RepositionScreens(ScreenViewModel referenceScreen, Rect oldArea)
        {
            // The reference screen is marked as already positioned, so the recursive pass never
            // moves it back.
            this.positionedScreens = new List<ScreenViewModel> { referenceScreen };
            DoRepositionScreens(referenceScreen, oldArea);
            // Relationships are rebuilt only after the whole cascade has finished. During the
            // pass, the stored relationships still describe the layout from before the change.
            UpdateScreenRelationships();
        }

        /// <summary>
        /// Update screen coordinates so that they are all within the positive axis space
        /// </summary>
        internal void UpdateScreenCoordinates()
        {
            // Primary is pinned at the origin, and every other screen is laid out from it through
            // its relationships. A screen that is not reachable through defined alignments keeps
            // its current offset.
            Primary.Offset = new Point(0, 0);
            this.positionedScreens = new List<ScreenViewModel> { this.Primary };

            UpdateScreenCoordinates(this.Primary);
        }

        /// <summary>
        /// Updates the relationships of all screens.
        /// </summary>
        internal void UpdateScreenRelationships()
        {
            foreach (ScreenViewModel screen in this.Screens)
            {
                screen.ModelObject.Relationships.Clear();
                screen.ModelObject.Relationships.AddRange(GetRelationships(this.Screens, screen, false, screen.Area));
            }
        }

        /// <summary>
        /// Snaps orphaned screens closer to main cluster
        /// </summary>
        internal void SnapOrphanedScreens()
        {
            ICollection<ICollection<ScreenViewModel>> clusters = GetScreenClusters();
            // GetScreenClusters always returns the primary cluster first. A count of 1 means every
            // screen is already connected to the primary screen.
            if (clusters.Count == 1)
            {
                return;
            }

            ICollection<ScreenViewModel> primaryCluster = clusters.First();
            foreach (ICollection<ScreenViewModel> orphanedCluster in clusters.Skip(1))
            {
                SnapOrphanedScreens(primaryCluster, orphanedCluster);
                // Add into primary cluster so that others can rely on it
                primaryCluster.AddRange(orphanedCluster);
            }

            // Relationships are recomputed only after every cluster has moved, because snapping
            // changes which screens are touching.
            UpdateScreenRelationships();
        }

        /// <summary>
        /// Adjusts location of an existing screen for an overlapping screen
        /// </summary>
        /// <param name="overlap">Screen view model that will be overlapping</param>
        /// <param name="direction">Screen relative to the overlapped</param>
        /// <param name="newArea">Location of the new screen to be added</param>
        internal void MoveOverlappedScreen(ScreenViewModel overlap, ScreenRelationshipDirection direction, ref Rect newArea)
        {
            //point represents location of screen before size adjustment 
            //compare point of screen to new area to determine how to adjust the new screen location
            var size = overlap.Resolution;
            var point = overlap.Offset;
            if (direction == ScreenRelationshipDirection.Right || direction == ScreenRelationshipDirection.Left)
            {
                //added horizontally
                overlap.ModelObject.Resolution = new Size(size.Width + newArea.Width, size.Height);
            }
            else
            {
                //added vertically
                overlap.ModelObject.Resolution = new Size(size.Width, size.Height + newArea.Height);
            }

            RepositionScreens(overlap, new Rect(overlap.Offset, size));
            overlap.ModelObject.Resolution = size;
            switch (direction)
            {
                case ScreenRelationshipDirection.Up:
                    // If the screen did not move while growing, the gap is on the far side of it.
                    // The new area is shifted past it by one height.
                    if (point.Y == overlap.Offset.Y)
                    {
                        //not moved
                        newArea.Y += newArea.Height;
                    }

                    break;
                case ScreenRelationshipDirection.Down:
                    // The screen itself is pushed down by the new height, which leaves the gap
                    // above it where the new screen goes.
                    if (point.Y != overlap.Offset.Y)
                    {
                        //moved
                        newArea.Y -= newArea.Height;
                    }

                    overlap.SetOffsetY(overlap.Offset.Y + newArea.Height);
                    break;
                case ScreenRelationshipDirection.Left:
                    // This is the horizontal counterpart of the Up case. If the screen did not
                    // move, the gap lies beyond it, one width away.
                    if (point.X == overlap.Offset.X)
                    {
                        //not moved
                        newArea.X += newArea.Width;
                    }

                    break;
                case ScreenRelationshipDirection.Right:
                    if (point.X != overlap.Offset.X)
                    {
                        //moved
                        newArea.X -= newArea.Width;
                    }

                    // The screen itself is pushed right by the new width, which leaves the gap to
                    // its left for the new screen.
                    overlap.SetOffsetX(overlap.Offset.X + newArea.Width);
                    break;
            }
        }

        /// <summary>
        /// Get the relationship from one screen to the rest in a collection
        /// </summary>
        /// <param name="screens">Collection of screens</param>
        /// <param name="screen">Screen view model that we will get relationship from</param>
        /// <param name="includeNonTouching">If we only want touching screens</param>
        /// <param name="screenArea">Area of screen to be considered in relationship</param>
        /// <returns>Relationships to other collection of screen view models</returns>
        private static IEnumerable<ScreenRelationship> GetRelationships(IEnumerable<ScreenViewModel> screens, ScreenViewModel screen, bool includeNonTouching, Rect screenArea)
        {
            // Touching is always tested on screen.Area, but the direction is built from
            // screenArea. This lets a caller take touching neighbours as they are now while
            // describing the relation from an older area.
            return screens.Exclude(screen).Where(neighbor => includeNonTouching || ScreenRelationship.IsTouching(screen.Area, neighbor.Area)).Select(neighbor => ScreenRelationship.Create(screenArea, neighbor.Area, neighbor.ModelObject));
        }

        /// <summary>
        /// Adjusts the horizontal alignment of a screen based on its relationship
        /// </summary>
        /// <param name="screen">Screen to adjust</param>
        /// <param name="referenceScreen">Screen that was initially moved</param>
        /// <param name="newPoint">The new screen loctaion</param>
        /// <param name="relationship">Screen relationship</param>
        private static void AdjustHorizontalAlignment(ScreenViewModel screen, ScreenViewModel referenceScreen, ref Point newPoint, ScreenRelationship relationship)
        {
            switch (relationship.Alignment)
            {
                case ScreenRelationshipAlignment.Left:
                case ScreenRelationshipAlignment.BoundLeft:
                    // Both Left and BoundLeft line up the left edges. Any other alignment leaves
                    // the X position unchanged.
                    newPoint.X = referenceScreen.Area.Left;
                    break;
                case ScreenRelationshipAlignment.BoundRight:
                    newPoint.X = referenceScreen.Area.Right - screen.Area.Width;
                    break;
            }
        }

        /// <summary>
        /// Adjusts the vertical alignment of a screen based on its relationship
        /// </summary>
        /// <param name="screen">Screen to adjust</param>
        /// <param name="referenceScreen">Screen that was initially moved</param>
        /// <param name="newPoint">The new screen loctaion</param>
        /// <param name="relationship">Screen relationship</param>
        private static void AdjustVerticalAlignment(ScreenViewModel screen, ScreenViewModel referenceScreen, ref Point newPoint, ScreenRelationship relationship)
        {
            switch (relationship.Alignment)
            {
                case ScreenRelationshipAlignment.Top:
                    newPoint.Y = referenceScreen.Area.Top;
                    break;
                case ScreenRelationshipAlignment.Bottom:
                    newPoint.Y = referenceScreen.Area.Bottom - screen.Area.Height;
                    break;
                case ScreenRelationshipAlignment.BoundTop:
                    newPoint.Y = referenceScreen.Area.Top - screen.Area.Height;
                    break;
                case ScreenRelationshipAlignment.BoundBottom:
                    newPoint.Y = referenceScreen.Area.Bottom;
                    break;
                // Left alignment in the vertical case lines up the bottom edges, the same as
                // Bottom.
                case ScreenRelationshipAlignment.Left:
                    newPoint.Y = referenceScreen.Area.Bottom - screen.Area.Height;
                    break;
            }
        }

        /// <summary>
        /// Snaps orphaned screens closer to main cluster
        /// </summary>
        /// <param name="primaryCluster">Collection of screens that are in the main cluster</param>
        /// <param name="orphanCluster">Collection of screens that are not in the main cluster</param>
        private static void SnapOrphanedScreens(ICollection<ScreenViewModel> primaryCluster, ICollection<ScreenViewModel> orphanCluster)
        {
            var primaryCorners = GetCornerPoints(primaryCluster);
            var orphanedCorners = GetCornerPoints(orphanCluster);
            // Every primary-cluster corner is paired with every orphan corner, and the candidate
            // translations are tried shortest first. For example, with 2 corners in the primary
            // cluster and 4 in the orphan cluster, there are 8 vectors. The first one that leaves
            // no overlap moves the whole orphan cluster as a unit.
            var diffVectors = primaryCorners.SelectMany(x => orphanedCorners, (x, y) => x - y).OrderBy(v => v.Length);
            foreach (Vector offset in diffVectors)
            {
                var testArea = orphanCluster.Select(s =>
                    {
                        var area = s.Area;
                        area.Offset(offset);
                        return area;
                    });

                // Overlap is only tested against the primary cluster. Other orphan clusters that
                // have not been snapped yet are not considered here. If no vector passes, the
                // orphan cluster stays where it is.
                if (!testArea.Any(a => primaryCluster.Any(s => ScreenRelationship.IsOverlapping(a, s.Area))))
                {
                    foreach (var screen in orphanCluster)
                    {
                        screen.Offset += offset;
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Reorders a list of screens based on relationship from the reference screen.
        /// </summary>
        /// <param name="neighbors">Screens to reorder</param>
        /// <param name="referenceScreen">The initial reference screen</param>
        /// <param name="oldArea">The old area of the reference screen before being adjusted</param>
        /// <param name="deleted">Indicates if reorder is based on deletion</param>
        /// <returns>A re-ordered list</returns>
        private static List<ScreenViewModel> GetOrderedNeighbors(List<ScreenViewModel> neighbors, ScreenViewModel referenceScreen, Rect oldArea, bool deleted)
        {
            var screenLocationChanged = new List<ScreenViewModel>();

            // Horizontal Screen Order
            if ((referenceScreen.Area.Width != oldArea.Width || referenceScreen.Area.Left != oldArea.Left) ^ deleted)
            {
                // Only side-by-side neighbours are kept here. The equality is true only when the
                // alignment is neither BoundTop nor BoundBottom, so corner-bound screens are left
                // for the corner step.
                var horizontalNeighbors = neighbors.Where(s => s.ModelObject.Relationships.Any(rel => rel.Neighbor == referenceScreen.ModelObject && ((rel.Direction == ScreenRelationshipDirection.Left) ^ (rel.Direction == ScreenRelationshipDirection.Right)) && ((rel.Alignment == ScreenRelationshipAlignment.BoundTop) == (rel.Alignment == ScreenRelationshipAlignment.BoundBottom)))).ToList();
                // On deletion, neighbours with more Right relationships come first. For a resize,
                // those with more Left relationships come first. Ties are broken by the number of
                // Down relationships.
                var directions = Tuple.Create(deleted ? ScreenRelationshipDirection.Right : ScreenRelationshipDirection.Left, ScreenRelationshipDirection.Down);
                screenLocationChanged.AddRange(OrderNeighbors(horizontalNeighbors, directions));
            }

            // Vertical Screen Order
            if ((referenceScreen.Area.Height != oldArea.Height || referenceScreen.Area.Top != oldArea.Top) ^ deleted)
            {
                var verticalNeighbors = neighbors.Where(s => s.ModelObject.Relationships.Any(rel => rel.Neighbor == referenceScreen.ModelObject && ((rel.Direction == ScreenRelationshipDirection.Up) ^ (rel.Direction == ScreenRelationshipDirection.Down)))).ToList();
                screenLocationChanged.AddRange(OrderNeighbors(verticalNeighbors, Tuple.Create(ScreenRelationshipDirection.Up, ScreenRelationshipDirection.Left)));
            }

            // Corner Screen Order
            if (deleted)
            {
                // Corner neighbours are those bound by exactly one of BoundTop or BoundBottom.
                // They are only relevant on deletion.
                var cornerScreens = neighbors.Where(s => s.ModelObject.Relationships.Any(rel => rel.Neighbor == referenceScreen.ModelObject && ((rel.Alignment == ScreenRelationshipAlignment.BoundTop) ^ (rel.Alignment == ScreenRelationshipAlignment.BoundBottom)))).ToList();
                screenLocationChanged.AddRange(GetOrderedCornerNeighbors(cornerScreens, referenceScreen));
            }

            // A screen can meet more than one condition and then appear more than once. The
            // positionedScreens checks keep such a screen from being moved twice.
            return screenLocationChanged;
        }

        /// <summary>
        /// Reorders a list of screens based on the directions
        /// </summary>
        /// <param name="neighbors">List of screens</param>
        /// <param name="directions">Directions to order screens by</param>
        /// <returns>A re-ordered list</returns>
        /// <remarks>
        /// The first direction prioritizes in descending order how many relationships each screen
        /// has in a directon, if two screens have the same amount, then the second direction is 
        /// evaluated.
        /// </remarks>
        private static IEnumerable<ScreenViewModel> OrderNeighbors(List<ScreenViewModel> neighbors, Tuple<ScreenRelationshipDirection, ScreenRelationshipDirection> directions)
        {
            // Relationships here include non-touching screens, so the count measures how many
            // screens lie in a direction within this group, not just how many are adjacent.
            var relationships = neighbors.ToDictionary(n => n, n => GetRelationships(neighbors, n, true, n.Area).ToList());
            return neighbors.OrderByDescending(n => relationships[n].Count(r => r.Direction == directions.Item1)).ThenByDescending(n => relationships[n].Count(r => r.Direction == directions.Item2)).ToList();
        }

        /// <summary>
        /// Constructs a list of local corner neighbors. This method assumes that at most 4 neighbors exist.
        /// </summary>
        /// <param name="neighbors">Collection of neighboors</param>
        /// <param name="referenceScreen">Reference Screen</param>
        /// <returns>A list of corner neighbors</returns>
        private static IEnumerable<ScreenViewModel> GetOrderedCornerNeighbors(IEnumerable<ScreenViewModel> neighbors, ScreenViewModel referenceScreen)
        {
            // There are fixed slots: 0 for Right with BoundTop, 1 for Right otherwise, 2 for
            // non-Right with BoundTop, and 3 for the rest. A later screen in the same slot
            // replaces the earlier one. Empty slots are dropped by OfType.
            var neighborsByRelationship = new ScreenViewModel[4];
            foreach (var screen in neighbors)
            {
                // Single requires exactly one relationship naming the reference screen. If there
                // are none, or duplicates, it throws.
                var relationship = screen.ModelObject.Relationships.Single(r => r.NeighborName == referenceScreen.ScreenName);
                if (relationship.Direction == ScreenRelationshipDirection.Right)
                {
                    if (relationship.Alignment == ScreenRelationshipAlignment.BoundTop)
                    {
                        neighborsByRelationship[0] = screen;
                    }
                    else
                    {
                        neighborsByRelationship[1] = screen;
                    }
                }
                else
                {
                    if (relationship.Alignment == ScreenRelationshipAlignment.BoundTop)
                    {
                        neighborsByRelationship[2] = screen;
                    }
                    else
                    {
                        neighborsByRelationship[3] = screen;
                    }
                }
            }

            return neighborsByRelationship.OfType<ScreenViewModel>().ToList();
        }

        /// <summary>
        /// Determines if a screen object has "jumped" another screen
        /// </summary>
        /// <param name="preRelationship">Original relationship</param>
        /// <param name="postRelationship">New relationship</param>
        /// <param name="screen">Screen that has changes relationships</param>
        /// <param name="jumpedScreen">Potential screen that has been jumped</param>
        /// <returns>True if it has been determined that screen has jumped a screen</returns>
        private static bool JumpedScreen(ScreenRelationship preRelationship, ScreenRelationship postRelationship, ScreenViewModel screen, ScreenViewModel jumpedScreen)
        {
            // Only a reversal of the direction along one axis counts as a jump, for example Right
            // before and Left after. The exclusive-or cannot be true for two cases at once.
            var directionChange = (preRelationship.Direction == ScreenRelationshipDirection.Right && postRelationship.Direction == ScreenRelationshipDirection.Left) ^
                (preRelationship.Direction == ScreenRelationshipDirection.Left && postRelationship.Direction == ScreenRelationshipDirection.Right) ^
                (preRelationship.Direction == ScreenRelationshipDirection.Up && postRelationship.Direction == ScreenRelationshipDirection.Down) ^
                (preRelationship.Direction == ScreenRelationshipDirection.Down && postRelationship.Direction == ScreenRelationshipDirection.Up);

            return directionChange && ScreenRelationship.PathsIntersect(screen.Area, jumpedScreen.Area);
        }

        /// <summary>
        /// Adjust a specific dimension of location of screen based on direction of other screens
        /// </summary>
        /// <param name="screens">Collection of screen view models</param>
        /// <param name="screen">Target screen view model to be adjusted</param>
        /// <param name="referenceScreen">Screen that was initially moved</param>
        /// <param name="initialising">Boolean indicating whether this routine is executing during initialisation or not</param>
        /// <param name="oldArea">Old area of referecne screen</param>
        /// <remarks>
        /// Screen coordinate = [x,y].  Direction of the axis: top-left to bottom-right
        /// A relative to B:
        ///        [0,0]
        ///          +-------------------X
        ///          |    A  |
        ///          |    up |
        ///          | left  | right
        ///          |    down
        ///          +--------   B
        ///          |
        ///          |
        ///        Y |
        /// </remarks>
        private void AdjustCoordinates(IEnumerable<ScreenViewModel> screens, ScreenViewModel screen, ScreenViewModel referenceScreen, bool initialising, Rect oldArea)
        {
            // This relies on names being unique, which the naming service enforces
            // case-insensitively. Single throws if the neighbour holds no relationship with the
            // reference, or holds more than one.
            var relationship = screen.ModelObject.Relationships.Single(r => r.NeighborName == referenceScreen.ScreenName);

            // new location of screen based on parameters to place it in correct location to reference screen
            var newPoint = screen.Area.Location;

            switch (relationship.Direction)
            {
                case ScreenRelationshipDirection.Up: //Adjusts Y Axis + Alignment
                    newPoint.Y = referenceScreen.Area.Top - screen.Area.Height;
                    if (initialising)
                    {
                        AdjustHorizontalAlignment(screen, referenceScreen, ref newPoint, relationship);
                    }
                    else if ((referenceScreen.Area.Height > oldArea.Height) ^ (referenceScreen.Area.Top > oldArea.Top))
                    {
                        return;
                    }

                    break;
                case ScreenRelationshipDirection.Down: //Adjusts Y Axis + Alignment
                    newPoint.Y = referenceScreen.Area.Bottom;
                    if (initialising)
                    {
                        AdjustHorizontalAlignment(screen, referenceScreen, ref newPoint, relationship);
                    }

                    break;
                case ScreenRelationshipDirection.Right:
                    newPoint.X = referenceScreen.Area.Right;
                    if (initialising)
                    {
                        AdjustVerticalAlignment(screen, referenceScreen, ref newPoint, relationship);
                    }

                    break;
                case ScreenRelationshipDirection.Left:
                    newPoint.X = referenceScreen.Area.Left - screen.Area.Width;
                    if (initialising)
                    {
                        AdjustVerticalAlignment(screen, referenceScreen, ref newPoint, relationship);
                    }
                    else if ((referenceScreen.Area.Width > oldArea.Width) ^ (referenceScreen.Area.Left > oldArea.Left))
                    {
                        return;
                    }

                    break;
            }

            MoveScreen(screens, screen, newPoint, initialising);
        }

        private void MoveScreen(IEnumerable<ScreenViewModel> screens, ScreenViewModel screen, Point newPoint, bool initialising)
        {
            var newArea = new Rect(newPoint, screen.Area.Size);
            // The move is refused if it would overlap a screen already placed in this pass.
            // Screens that are already placed take priority over the one being pulled.
            bool overlappingInserted = this.positionedScreens.Exclude(screen).Any(p => ScreenRelationship.IsOverlapping(newArea, p.Area));
            if (overlappingInserted)
            {
                // the only things that can be overlap is due to the pulling
                // try to protect already inserted
                return;
            }

            bool overlappingOriginal = screens.Exclude(screen).Any(p => ScreenRelationship.IsOverlapping(newArea, p.Area));
            // When not initialising, a move toward the origin on exactly one axis is dropped if it
            // would overlap any screen. This keeps pulled screens from moving on top of others.
            if ((newPoint.X < screen.Area.Left ^ newPoint.Y < screen.Area.Top) & overlappingOriginal && !initialising)
            {
                return;
            }

            // Each axis is written only when it changes, so the setters and their notifications
            // run only for real moves.
            if (newPoint.X != screen.Area.Left)
            {
                screen.SetOffsetX(newPoint.X);
            }

            if (newPoint.Y != screen.Area.Top)
            {
                screen.SetOffsetY(newPoint.Y);
            }
        }

        /// <summary>
        /// Repositions screens based on reference screen. This is an iterative process.
        /// </summary>
        /// <param name="referenceScreen">Reference Screen</param>
        /// <param name="oldArea">Old area of reference where screens were relative to it</param>
        private void DoRepositionScreens(ScreenViewModel referenceScreen, Rect oldArea)
        {
            var neighbors = GetNeighbors(referenceScreen, oldArea);
            // The filter is evaluated lazily against positionedScreens, and that list grows during
            // the recursion. A screen placed deeper in the recursion is therefore skipped here
            // too.
            foreach (var screen in neighbors.Where(s => this.positionedScreens.Contains(s) == false))
            {
                Rect preArea = screen.Area;
                // The relationships are captured before the move, so a jump or reversal can be
                // detected afterwards.
                var preSizeAdjustedRelationships = GetPreSizeAdjustedRelationships(referenceScreen, screen);
                AdjustCoordinates(Screens, screen, referenceScreen, false, oldArea);

                // The screen is marked as positioned even when AdjustCoordinates left it where it
                // was. This stops later recursion from moving it again.
                this.positionedScreens.Add(screen);
                if (!ShouldRepositionScreens(screen, preSizeAdjustedRelationships, preArea))
                {
                    continue;
                }

                // Recursion continues from the moved screen with its old area, which lets its own
                // neighbours follow it. The recursion stops when the screen no longer overlaps,
                // jumps or moves toward the origin.
                DoRepositionScreens(screen, preArea);
            }
        }

        /// <summary>
        /// Indicates whether the neighbor screens should be repositioned.
        /// </summary>
        /// <param name="screen">Neighbor screen that may be re-ordered</param>
        /// <param name="preSizeAdjustedRelationships">The original relationships of the reference screen</param>
        /// <param name="oldArea">The old area of the reference screen</param>
        /// <returns>True if the screens should be repositioned, otherwise false.</returns>
        private bool ShouldRepositionScreens(ScreenViewModel screen, IEnumerable<ScreenRelationship> preSizeAdjustedRelationships, Rect oldArea)
        {
            bool hasJumped = HasJumpedScreens(preSizeAdjustedRelationships, screen, oldArea);
            bool overlapsOther = this.Screens.Exclude(screen).Any(s => ScreenRelationship.IsOverlapping(screen.Area, s.Area));
            // Moving up or left counts as a change that must propagate, the same as an overlap or
            // a jump.
            bool movedUpOrLeft = screen.Area.Left < oldArea.Left || screen.Area.Top < oldArea.Top;
            return overlapsOther || hasJumped || movedUpOrLeft;
        }

        /// <summary>
        /// Gets the relationship of a neighbor with the original size and locaion of a reference screen.
        /// </summary>
        /// <param name="referenceScreen">Reference screen</param>
        /// <param name="neighbor">Neighbor screen</param>
        /// <returns>The relationship of the neighbor with the original size of the reference screen.</returns>
        private IEnumerable<ScreenRelationship> GetPreSizeAdjustedRelationships(ScreenViewModel referenceScreen, ScreenViewModel neighbor)
        {
            var priorRelationship = neighbor.ModelObject.Relationships.Single(r => r.NeighborName == referenceScreen.ScreenName);
            // The current relationships are taken, including non-touching ones, but the link to
            // the reference is swapped for the stored one, which describes the layout before
            // resizing.
            var relationships = GetRelationships(this.Screens, neighbor, true, neighbor.Area).ToList();
            relationships.Remove(relationships.Single(r => r.NeighborName == referenceScreen.ScreenName));
            relationships.Add(priorRelationship);
            return relationships;
        }

        /// <summary>
        /// Update screen coordinates based on a reference screen
        /// </summary>
        /// <param name="referenceScreen">Reference Screen</param>
        private void UpdateScreenCoordinates(ScreenViewModel referenceScreen)
        {
            // The unplaced neighbours are listed up front, but the loop filter is applied again
            // while iterating. A neighbour reached through earlier recursion is then not adjusted
            // a second time.
            var neighbors = referenceScreen.Neighbors.Where(s => this.positionedScreens.Contains(s) == false).ToList();
            foreach (ScreenViewModel neighbor in neighbors.Where(s => this.positionedScreens.Contains(s) == false))
            {
                var relationship = referenceScreen.ModelObject.Relationships.Single(r => r.NeighborName == neighbor.ScreenName);
                // Screens linked with Undefined alignment are skipped, so they are not placed from
                // this reference.
                if (relationship.Alignment != ScreenRelationshipAlignment.Undefined)
                {
                    AdjustCoordinates(this.Screens, neighbor, referenceScreen, true, referenceScreen.Area);
                    this.positionedScreens.Add(neighbor);
                    UpdateScreenCoordinates(neighbor);
                }
            }
        }

        /// <summary>
        /// Determines if a screen object has "jumped" another screen
        /// </summary>
        /// <param name="preSizeAdjustedRelationships">The pre size adjusted relationships</param>
        /// <param name="neighbor">Neighbor that is being checked</param>
        /// <param name="oldArea">The old area of the neighbor</param>
        /// <returns>True if the neighbor jumped another screen, otherwise false</returns>
        private bool HasJumpedScreens(IEnumerable<ScreenRelationship> preSizeAdjustedRelationships, ScreenViewModel neighbor, Rect oldArea)
        {
            var jumping = false;
            var relationships = GetRelationships(this.Screens, neighbor, true, neighbor.Area).ToList();
            foreach (var preRelationship in preSizeAdjustedRelationships)
            {
                ScreenViewModel jumpedScreen = this.Screens.Single(s => s.ModelObject == preRelationship.Neighbor);
                var postRelationship = relationships.SingleOrDefault(r => r.NeighborName == preRelationship.NeighborName);
                var screenJumped = postRelationship != null && JumpedScreen(preRelationship, postRelationship, neighbor, jumpedScreen);
                if (screenJumped)
                {
                    // When a jump happens, the stored pre-move link is put back on both screens,
                    // unless one already exists. The jumped screen is then still treated as a
                    // neighbour, and the cascade reaches it.
                    if (neighbor.ModelObject.Relationships.SingleOrDefault(r => r.NeighborName == jumpedScreen.ScreenName) == null)
                    {
                        neighbor.ModelObject.Relationships.Add(preRelationship);
                        jumpedScreen.ModelObject.Relationships.Add(ScreenRelationship.Create(jumpedScreen.Area, oldArea, neighbor.ModelObject));
                    }

                    jumping = true;
                }
            }

            return jumping;
        }

        /// <summary>
        /// Get all the neighboring screens of a reference screen
        /// </summary>
        /// <param name="referenceScreen">Reference Screen</param>
        /// <param name="oldArea">Old area of reference screen</param>
        /// <remarks>
        /// There are going to be times where a screen that is initially positioned within the bounds
        /// of a reference screen, will be completely out of the bounds after its final positioning.
        /// For these cases, we need to see all the original neighbors of the reference screen.
        /// </remarks>
        private IEnumerable<ScreenViewModel> GetNeighbors(ScreenViewModel referenceScreen, Rect oldArea)
        {
            var neighbors = referenceScreen.Neighbors.Where(s => !this.positionedScreens.Contains(s)).ToList();
            // Screens that the resized reference now overlaps but did not touch are added as
            // neighbours, so they are pushed aside as well.
            neighbors.AddRange(GetOverlappingNonNeighbors(referenceScreen, oldArea));

            if (neighbors.Count > 0)
            {
                neighbors = GetOrderedNeighbors(neighbors, referenceScreen, oldArea, false);
            }

            return neighbors;
        }

        /// <summary>
        /// Gets a collection of screens that are overlapping the reference screens, but are not neighbors
        /// </summary>
        /// <param name="referenceScreen">Reference screen</param>
        /// <param name="oldArea">Old area of reference screens</param>
        /// <returns>Collection of overlapping non-neighbors</returns>
        private IEnumerable<ScreenViewModel> GetOverlappingNonNeighbors(ScreenViewModel referenceScreen, Rect oldArea)
        {
            var overlappingNonNeighbors = this.Screens.Exclude(referenceScreen).Where(p => ScreenRelationship.IsOverlapping(referenceScreen.Area, p.Area) && !referenceScreen.Neighbors.Contains(p)).ToList();
            // Each link is built from the reference's old area. At that position the screens did
            // not overlap, so the stored direction shows which way to push.
            referenceScreen.ModelObject.Relationships.AddRange(GetRelationships(overlappingNonNeighbors, referenceScreen, true, oldArea));
            foreach (var overlappingNonNeighbor in overlappingNonNeighbors)
            {
                overlappingNonNeighbor.ModelObject.Relationships.Add(ScreenRelationship.Create(overlappingNonNeighbor.Area, oldArea, referenceScreen.ModelObject));
            }

            return overlappingNonNeighbors;
        }

        /// <summary>
        /// Removes the relationship of a collection of screens to a reference screen
        /// </summary>
        /// <param name="screen">Reference screen</param>
        private void RemoveRelationshipsTo(ScreenViewModel screen)
        {
            foreach (ScreenViewModel nonNeighbor in this.Screens.Exclude(screen))
            {
                var relationship = nonNeighbor.ModelObject.Relationships.Where(r => r.NeighborName == screen.ScreenName).ToList();
                nonNeighbor.ModelObject.Relationships.RemoveRange(relationship);
                // LinkedScreens entries are removed together with the relationships, so nothing
                // refers to the screen after it is removed.
                nonNeighbor.ModelObject.LinkedScreens.Remove(screen.ModelObject);
            }
        }

        /// <summary>
        /// Groups the screens into clusters based on their relationships
        /// </summary>
        /// <returns>A list of screens that are joined based on their relationships</returns>
        private ICollection<ICollection<ScreenViewModel>> GetScreenClusters()
        {
            var clusters = new List<ICollection<ScreenViewModel>>();
            var orphanedScreens = new HashSet<ScreenViewModel>(this.Screens);
            var cluster = new HashSet<ScreenViewModel>();
            // Collection starts from Primary so that the primary's cluster is always the first
            // entry. SnapOrphanedScreens relies on this ordering.
            GetScreenCluster(this.Primary, cluster);
            clusters.Add(cluster);
            orphanedScreens.RemoveRange(cluster);

            while (orphanedScreens.Any())
            {
                cluster = new HashSet<ScreenViewModel>();
                GetScreenCluster(orphanedScreens.First(), cluster);
                clusters.Add(cluster);
                orphanedScreens.RemoveRange(cluster);
            }

            return clusters;
        }

        /// <summary>
        /// Retrieves cluster a screen and its related neighbors
        /// </summary>
        /// <param name="screen">Screen to find cluster for</param>
        /// <param name="cluster">Cluster collection to add to</param>
        private void GetScreenCluster(ScreenViewModel screen, HashSet<ScreenViewModel> cluster)
        {
            cluster.Add(screen);
            // Links with Undefined alignment do not join clusters. Screens related only in that
            // way therefore count as orphans and get snapped.
            var others = screen.ModelObject.Relationships.Where(r => r.Alignment != ScreenRelationshipAlignment.Undefined).Select(r => this.Screens.Single(s => s.ModelObject == r.Neighbor)).Where(s => !cluster.Contains(s));
            foreach (ScreenViewModel other in others)
            {
                GetScreenCluster(other, cluster);
            }
        }
    }
}
