using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ArchestrA.Visualization.Controls;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services;
using JaldeMex.ScreenProfiles.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
    [DebuggerDisplay("{Name} ({Area})")]
    internal sealed class ScreenViewModel : ViewModelBase
    {
        private readonly LinkedScreensViewModel linkedScreens;

        private ICommand setPrimaryCommand;
        private ScreenOrientation orientation;
        private Point offset;
        private bool isMovePending;
        private bool isMoving;
        private bool isValidMove;

        public ScreenViewModel(Screen modelObject, ScreenProfileViewModel profile)
        {
            ThrowHelper.ThrowIfArgumentNull(modelObject, "modelObject");
            ThrowHelper.ThrowIfArgumentNull(profile, "profile");

            ModelObject = modelObject;
            Profile = profile;

            orientation = CalcOrientation();
            linkedScreens = new LinkedScreensViewModel(this);
        }

        /// <summary>
        /// Gets the underlying <see cref="Screen"/> model object.
        /// </summary>
        public Screen ModelObject { get; private set; }

        /// <summary>
        /// Gets the screen group editor that owns this screen.
        /// </summary>
        public IScreenProfileEditor Editor
        {
            get { return Profile.Editor; }
        }

        /// <summary>
        /// Gets the screen profile that owns this screen.
        /// </summary>
        public ScreenProfileViewModel Profile { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this is the primary screen.
        /// </summary>
        public bool IsPrimary
        {
            get { return ReferenceEquals(Profile.ModelObject.Primary, ModelObject); }
        }

        /// <summary>
        /// Gets a collection of the view models for this screen's neighbors.
        /// </summary>
        public IEnumerable<ScreenViewModel> Neighbors
        {
            get { return ModelObject.Relationships.Select(r => Profile.Screens.Single(s => s.ModelObject.Name == r.NeighborName)); }
        }

        /// <summary>
        /// Gets or sets the screen name.
        /// </summary>
        [PropertyMetadata("SelectedScreen", 100)]
        public string ScreenName
        {
            get { return ModelObject.Name; }
            set
            {
                if (!string.Equals(ScreenName, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    var nameStatus = Profile.NamingService.ValidateName(value);
                    if (nameStatus != ValidateNameResult.ParsedSuccessfully)
                        throw new ArgumentException(Profile.NamingService.GetErrorMessage(nameStatus));
                }

                // The linked screens may contain a reference to this screen, which needs to be updated
                var linkedScreenReferences = Profile.Screens
                    .SelectMany(s => s.ModelObject.Relationships)
                    .Where(r => ReferenceEquals(r.Neighbor, ModelObject));
                foreach (var linkedScreenReference in linkedScreenReferences)
                    linkedScreenReference.NeighborName = value;

                ModelObject.Name = value;
                OnPropertyChanged("ScreenName");
                SetDirty();
            }
        }

        public Func<char, bool> ValidateScreenNameCharacter
        {
            get { return Profile.NamingService.IsValidCharacter; }
        }

        /// <summary>
        /// Gets or sets the screen orientation.
        /// </summary>
        [PropertyMetadata("SelectedScreen", 200)]
        public ScreenOrientation Orientation
        {
            get { return orientation; }
            set
            {
                if (SetProperty(ref orientation, value, "Orientation"))
                {
                    OnPropertyChanged(() => ScaledSize);
                    OnPropertyChanged(() => ResolutionStandardValues);

                    Resolution = new Size(Resolution.Height, Resolution.Width);
                    OnPropertyChanged(() => Resolution);

                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets the screen resolution.
        /// </summary>
        [PropertyMetadata("SelectedScreen", 300, Minimum = "768, 768", Maximum = "16384, 16384")]
        [Editor(typeof(ResolutionPropertyEditor), typeof(PropertyEditor))]
        public Size Resolution
        {
            get { return ModelObject.Resolution; }
            set
            {
                if (ModelObject.Resolution != value)
                {
                    var originalArea = Area;

                    if (ModelObject.Resolution.Width != value.Width)
                    {
                        ModelObject.Resolution = new Size(value.Width, ModelObject.Resolution.Height);
                        Profile.RepositionScreens(this, originalArea);
                        Profile.SnapOrphanedScreens();
                    }

                    if (ModelObject.Resolution.Height != value.Height)
                    {
                        ModelObject.Resolution = new Size(ModelObject.Resolution.Width, value.Height);
                        Profile.RepositionScreens(this, originalArea);
                        Profile.SnapOrphanedScreens();
                    }

                    Profile.UpdateScreenCoordinates();

                    OnPropertyChanged("Resolution");
                    var newOrientation = CalcOrientation();
                    if (newOrientation != Orientation)
                    {
                        orientation = newOrientation;
                        OnPropertyChanged(() => Orientation);
                        OnPropertyChanged(() => ResolutionStandardValues);
                    }
                    OnPropertyChanged(() => ScaledSize);
                    OnPropertyChanged(() => AspectRatio);

                    // In case there are extra scrollbars/whitespace on the UI
                    Profile.ScrollInfo.Refresh();

                    SetDirty();
                }
            }
        }

        public IEnumerable<object> ResolutionStandardValues
        {
            get
            {
                return Orientation == ScreenOrientation.Portrait
                    ? ResolutionViewModel.PortraitResolutions as IEnumerable<object>
                    : ResolutionViewModel.LandscapeResolutions as IEnumerable<object>;
            }
        }

        /// <summary>
        /// Gets or sets the screen offset based from the global coordinates
        /// of the profile's master resolution.
        /// </summary>
        public Point Offset
        {
            get { return offset; }
            set { if (SetProperty(ref offset, value, "Offset")) OnPropertyChanged(() => ScaledOffset); }
        }

        /// <summary>
        /// Gets the screen offset within the scaled area as an index
        /// (i.e. every 1 unit is equivalent to 10 units with the unscaled offset)
        /// </summary>
        public Point ScaledOffset
        {
            get { return new Point(Offset.X / 10d, Offset.Y / 10d); }
        }

        /// <summary>
        /// Gets the screen size within the scaled area as its <see cref="ScaledOffset"/>
        /// width/height (i.e. every 1 unit is equivalent to 10 units with the unscaled size)
        /// </summary>
        public Size ScaledSize
        {
            get { return new Size(Resolution.Width / 10d, Resolution.Height / 10d); }
        }

        /// <summary>
        /// Gets the Offset/Resolution values combined into a single rectangle.
        /// </summary>
        public Rect Area
        {
            get { return new Rect(Offset, Resolution); }
        }

        /// <summary>
        /// Gets the screen's aspect ratio as a formatted string
        /// ex: 4 : 3 or 16 : 9
        /// </summary>
        [PropertyMetadata("SelectedScreen", 400)]
        public string AspectRatio
        {
            get
            {
                var max = Math.Max(ModelObject.Resolution.Width, ModelObject.Resolution.Height);
                var min = Math.Min(ModelObject.Resolution.Width, ModelObject.Resolution.Height);
                var ratio = max / min;
                var standardRatios = new[]
                {
                    new { Ratio = 1.25, Label = "5 : 4" },
                    new { Ratio = 1.33, Label = "4 : 3" },
                    new { Ratio = 1.6, Label = "16 : 10" },
                    new { Ratio = 1.78, Label = "16 : 9" },
                    new { Ratio = 2.33, Label = "21 : 9" }
                };

                foreach (var standardRatio in standardRatios)
                {
                    if (Math.Abs(ratio - standardRatio.Ratio) < 0.05)
                        return standardRatio.Label;
                }

                var ratioValue = Math.Round(ratio, 2);
                return string.Format(CultureInfo.InvariantCulture, "{0} : 1", ratioValue);
            }
        }

        /// <summary>
        /// Gets a view model for editing the screen's <see cref="Screen.Relationships"/>.
        /// </summary>
        [PropertyMetadata("SelectedScreen", 500)]
        [Editor(typeof(LinkedScreensPropertyEditor), typeof(PropertyEditor))]
        public LinkedScreensViewModel LinkedScreens
        {
            get { return linkedScreens; }
            set { }
        }

        /// <summary>
        /// Gets a command used to set this screen as the primary (0, 0) screen.
        /// </summary>
        public ICommand SetPrimaryCommand
        {
            get
            {
                return RelayCommand.Create(ref setPrimaryCommand,
                action: () =>
                {
                    var oldPrimary = Profile.Primary;

                    if (this == oldPrimary) return;

                    Profile.Primary = this;
                    Profile.UpdateScreenCoordinates();

                    this.OnPropertyChanged(() => IsPrimary);
                    oldPrimary.OnPropertyChanged(() => oldPrimary.IsPrimary);
                    Profile.ScrollInfo.Refresh();
                    Profile.Viewport.PanTo(new Rect(ScaledOffset, ScaledSize));
                    SetDirty();                    
                },
                canExecute: () => !Editor.IsReadOnly && IsSelected && !IsPrimary);       
            }
        }

        /// <summary>
        /// Gets a value indicating whether this screen is currently selected.
        /// </summary>
        public bool IsSelected
        {
            get { return ReferenceEquals(Profile.SelectedScreen, this); }
        }

        /// <summary>
        /// Gets a value indicating whether the movement of this screen is pending.
        /// (i.e. it is waiting on further mouse events to determine if the screen should be dragged)
        /// </summary>
        public bool IsMovePending
        {
            get { return isMovePending; }
            set { SetProperty(ref isMovePending, value, "IsMovePending"); }
        }

        /// <summary>
        /// Gets a value indicating whether the screen is currently being moved.
        /// </summary>
        public bool IsMoving
        {
            get { return isMoving; }
            set { SetProperty(ref isMoving, value, "IsMoving"); }
        }

        /// <summary>
        /// Gets a value indicating whether the current moved location of this screen
        /// is valid (no overlapping areas)
        /// </summary>
        public bool IsValidMove
        {
            get { return isValidMove; }
            private set { SetProperty(ref isValidMove, value, "IsValidMove"); }
        }

        /// <summary>
        /// Invoked by the <see cref="MoveScreenAdorner"/> during drag movement.
        /// </summary>
        internal Point OnMove(Point scaledTopLeft)
        {
            var topLeft = new Point(Math.Round(scaledTopLeft.X * 10), Math.Round(scaledTopLeft.Y * 10));

            var cornerPoints = new[]
            {
                topLeft,
                new Point(topLeft.X + Area.Width, topLeft.Y),
                new Point(topLeft.X, topLeft.Y + Area.Height),
                new Point(topLeft.X + Area.Width, topLeft.Y + Area.Height)
            };

            var destinationPoints = ScreenProfileViewModel.GetCornerPoints(Profile.Screens.Exclude(this));
            var snapPairs = new List<Tuple<Point, Point>>();

            foreach (var cornerPoint in cornerPoints)
            {
                var tolerance = GetToleranceRect(cornerPoint);
                foreach (var destinationPoint in destinationPoints)
                {
                    if (tolerance.Contains(destinationPoint) && IsValidMovePosition(destinationPoint - (cornerPoint - topLeft)))
                        snapPairs.Add(new Tuple<Point, Point>(destinationPoint, cornerPoint));
                }
            }

            var newPosition = GetBestSnapPoint(snapPairs, topLeft);
            IsValidMove = newPosition != null;
            return newPosition ?? scaledTopLeft;
        }

        /// <summary>
        /// Invoked by the <see cref="MoveScreenAdorner"/> when drag movement is complete.
        /// </summary>
        internal void OnMoveComplete(Point scaledTopLeft)
        {
            if (!IsValidMove) return;

            var newArea = new Rect(new Point(Math.Round(scaledTopLeft.X * 10), Math.Round(scaledTopLeft.Y * 10)), Resolution);

            // Check for potential invalid move and adjust position accordingly
            var overlap = Profile.Screens.Exclude(this).SingleOrDefault(s => ScreenRelationship.IsOverlapping(s.Area, newArea));
            if (overlap != null)
            {
                var insertDirection = GetInsertDirection(overlap, newArea);
                if (insertDirection == null) return; // Invalid move

                Profile.MoveOverlappedScreen(overlap, insertDirection.Value, ref newArea);
            }

            Offset = newArea.TopLeft;
            Profile.UpdateScreenRelationships();
            Profile.SnapOrphanedScreens();
            Profile.UpdateScreenCoordinates();
            Profile.ScrollInfo.Refresh();
            Profile.Viewport.PanTo(new Rect(ScaledOffset, ScaledSize));
            SetDirty();
        }

        internal void SetOffsetX(double newX)
        {
            Offset = new Point(newX, Offset.Y);
        }

        internal void SetOffsetY(double newY)
        {
            Offset = new Point(Offset.X, newY);
        }

        /// <summary>
        /// Notifies upstream screen group view models that a change has occurred
        /// and a save operation is necessary.
        /// </summary>
        internal void SetDirty()
        {
            Profile.Editor.SetDirty(Profile);
        }

        /// <summary>
        /// Gets the best-fit point to snap to from a collection of possible snap pairs.
        /// </summary>
        /// <param name="snapPoints">The target points paired with the current cursor position.</param>
        /// <param name="topLeft">The scaled top-left coordinate of the moved area.</param>
        private static Point? GetBestSnapPoint(ICollection<Tuple<Point, Point>> snapPoints, Point topLeft)
        {
            // Select the closest pairings
            var shortestGroup = snapPoints
                .GroupBy(p => (p.Item1 - p.Item2).Length)
                .OrderBy(g => g.Key)
                .ToList();

            if (!shortestGroup.Any())
                return null;

            var topPairings = shortestGroup.First();
            if (topPairings.Count() > 1)
            {
                var distances = topPairings.Select(t => t.Item1 - t.Item2);
                var equalDistance = distances.AllEqual();
                if (!equalDistance)
                    return null;
            }

            // Account for current top-left position of item that is being moved
            var pos = topPairings.First().Item1 - (topPairings.First().Item2 - topLeft);
            var newPosition = new Point(pos.X / 10, pos.Y / 10);
            return newPosition;
        }

        /// <summary>
        /// Gets a <see cref="Rect"/> of points centered around the specified <paramref name="point"/>.
        /// </summary>
        private Rect GetToleranceRect(Point point)
        {
            const double maxTolerancePixels = 225;
            double tolerance = maxTolerancePixels / Profile.Viewport.ZoomLevel;
            return new Rect
            {
                X = point.X - (tolerance / 2),
                Y = point.Y - (tolerance / 2),
                Width = tolerance, 
                Height = tolerance
            };
        }

        /// <summary>
        /// Calculates the screen orientation based off its current <see cref="Resolution"/>.
        /// </summary>
        private ScreenOrientation CalcOrientation()
        {
            return Resolution.Width >= Resolution.Height ? ScreenOrientation.Landscape : ScreenOrientation.Portrait;
        }

        /// <summary>
        /// Determines if moving the current screen to the specified <paramref name="newTopLeft"/> 
        /// would result in overlapping areas within the profile.
        /// </summary>
        /// <returns>True if the new position is OK; false if the new position would result in an overlap.</returns>
        private bool IsValidMovePosition(Point newTopLeft)
        {
            var newArea = new Rect(newTopLeft, Resolution);
            var overlaps = Profile.Screens.Exclude(this)
                .Where(s => ScreenRelationship.IsOverlapping(s.Area, newArea)).ToList();

            if (overlaps.Count == 0)
                return true;

            if (overlaps.Count > 1)
                return false;

            var overlap = overlaps[0];

            Func<ScreenRelationshipDirection, ScreenRelationshipAlignment, bool> directionalAlignmentExists = (d, a) =>
                overlap.ModelObject.Relationships.Any(r => r.Direction == d
                    && (r.Alignment == a || r.Alignment == ScreenRelationshipAlignment.AllLeft)
                    && r.Neighbor != ModelObject);

            // Allow top-left/bottom-left overlaps if there is an aligned bottom/top
            if (overlap.Area.TopLeft == newArea.TopLeft)
            {
                if (directionalAlignmentExists(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Left)
                    || directionalAlignmentExists(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllTop))
                {
                    return true;
                }
            }

            // Allow top-right/bottom-right overlaps if there is an aligned top/bottom
            if (overlap.Area.BottomLeft == newArea.BottomLeft)
            {
                if (directionalAlignmentExists(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Right)
                    || directionalAlignmentExists(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllTop))
                {
                    return true;
                }
            }

            // Allow top-left/top-right overlaps if there is an aligned left/right
            if (overlap.Area.TopRight == newArea.TopRight)
            {
                if (directionalAlignmentExists(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Left)
                    || directionalAlignmentExists(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllRight))
                {
                    return true;
                }
            }

            // Allow bottom-left/bottom-right overlaps if there is an aligned left/right
            if (overlap.Area.BottomRight == newArea.BottomRight)
            {
                if (directionalAlignmentExists(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Right)
                    || directionalAlignmentExists(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllRight))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the <see cref="ScreenRelationshipDirection"/> the specified <paramref name="newArea"/> should be
        /// in relation to the specified <paramref name="overlap"/>.
        /// </summary>
        private ScreenRelationshipDirection? GetInsertDirection(ScreenViewModel overlap, Rect newArea)
        {
            var directions = new List<Tuple<ScreenRelationshipDirection, ScreenRelationshipAlignment>>();

            if (overlap.Area == newArea)
            {
                // Check inclusive alignment first
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Left));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Right));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Left));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Right));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllTop));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllRight));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllTop));
                directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllRight));
            }
            else
            {
                if (overlap.Area.TopLeft == newArea.TopLeft)
                {
                    // Top left
                    if (overlap.Area.TopRight == newArea.TopRight)
                    {
                        // Top right
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllTop));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllRight));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Left));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Left));
                    }
                    else if (overlap.Area.BottomLeft == newArea.BottomLeft)
                    {
                        // Bottom left
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Left));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Right));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllTop));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllTop));
                    }
                    else
                    {
                        // Middle left
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Left));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllTop));
                    }
                }
                else if (overlap.Area.BottomLeft == newArea.BottomLeft)
                {
                    // Bottom left
                    if (overlap.Area.BottomRight == newArea.BottomRight)
                    {
                        // Bottom right
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllTop));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllRight));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Right));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Right));
                    }
                    else
                    {
                        // Middle left
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Below, ScreenRelationshipAlignment.Right));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllTop));
                    }
                }
                else if (overlap.Area.BottomRight == newArea.BottomRight)
                {
                    // Bottom right
                    if (overlap.Area.TopRight == newArea.TopRight)
                    {
                        // Top right
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Left));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Right));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllRight));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllRight));
                    }
                    else
                    {
                        // Middle right
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Right));
                        directions.Add(Tuple.Create(ScreenRelationshipDirection.Above, ScreenRelationshipAlignment.AllRight));
                    }
                }
                else if (overlap.Area.TopRight == newArea.TopRight)
                {
                    // Direct top right
                    directions.Add(Tuple.Create(ScreenRelationshipDirection.Left, ScreenRelationshipAlignment.Left));
                    directions.Add(Tuple.Create(ScreenRelationshipDirection.Right, ScreenRelationshipAlignment.AllRight));
                }
            }

            foreach (var direction in directions)
            {
                var overlapAlignment = overlap.ModelObject.Relationships.SingleOrDefault(r => r.Direction == direction.Item1
                                                                                            && (r.Alignment == direction.Item2 || r.Alignment == ScreenRelationshipAlignment.AllLeft)
                                                                                            && r.Neighbor != ModelObject);
                if (overlapAlignment != null)
                    return overlapAlignment.Direction;
            }

            return null;
        }
    }
}
