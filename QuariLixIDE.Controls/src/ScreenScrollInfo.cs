/*
 * Supplies the scroll and zoom settings for the screens view: fixed zoom limits, preset zoom
 * levels, margins and centring, plus an extent computed from the profile's screens. The extent is
 * rebuilt on every read, and Refresh raises a change notice for it so that listeners can read it
 * again after screens move or resize.
 */
namespace JaldeMex.ValraRio.Controls
{
   using System.Collections.Generic;
   using System.Windows;
   using ArchestrA.Visualization.Controls;

   /// <summary>
   /// ScreensView scroll information.
   /// </summary>
   internal sealed class ScreenScrollInfo : ViewModelBase, IScrollInfo
   {
      #region Fields

      /// <summary>
      /// The profile.
      /// </summary>
      private readonly ScreenProfileViewModel profile;

      #endregion

      #region Constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="ScreenScrollInfo"/> class.
      /// </summary>
      /// <param name="profile">The profile.</param>
      public ScreenScrollInfo(ScreenProfileViewModel profile)
      {
         this.profile = profile;
      }

      #endregion

      #region IScrollInfo

      /// <inheritdoc/>
      public double MinZoomLevel => 0.1d;

      /// <inheritdoc/>
      public double MaxZoomLevel => 2.0d;

      /// <inheritdoc/>
      public InitialZoomMode InitialZoom => InitialZoomMode.ZoomToFitMax100;

      /// <inheritdoc/>
      public Rect ScrollableExtents
      {
         get
         {
            // Starting from Rect.Empty means a profile with no screens yields an empty extent, and
            // the first union just takes the first screen's rectangle.
            var extents = Rect.Empty;

            foreach (var screen in this.profile.Screens)
            {
               // Rect is a struct, so Union changes this local value in place. For example,
               // screens at (0,0) 100x50 and (200,0) 100x50 give (0,0) 300x50.
               extents.Union(new Rect(screen.ScaledOffset, screen.ScaledSize));
            }

            return extents;
         }
      }

      /// <inheritdoc/>
      public Thickness Margin => new Thickness(15.0d, 15.0d, 15.0d, 40.0d);

      /// <inheritdoc/>
      public bool IsZoomEnabled => true;

      /// <inheritdoc/>
      public bool UseHostExtentsAs100Zoom => false;

      /// <inheritdoc/>
      public IEnumerable<double> ZoomLevelValues => new[] { 2.0, 1.5, 1.25, 1.0, 0.75, 0.5, 0.25 };

      /// <inheritdoc/>
      public HorizontalAlignment HorizontalContentAlignment => HorizontalAlignment.Center;

      /// <inheritdoc/>
      public VerticalAlignment VerticalContentAlignment => VerticalAlignment.Center;

      /// <inheritdoc/>
      public void Refresh()
      {
         this.OnPropertyChanged(() => this.ScrollableExtents);
      }

      #endregion
   }
}
