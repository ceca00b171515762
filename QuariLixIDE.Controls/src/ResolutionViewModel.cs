/*
 * Builds the screen sizes offered from the Resolution enum. GetResolution reads the trailing
 * width-by-height digits of each member's name, LandscapeResolutions keeps the non-zero sizes, and
 * PortraitResolutions swaps width and height of each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// A standard screen resolution offered in the resolution lists, landscape or portrait.
    /// </summary>
    public class ResolutionViewModel
    {
        public ResolutionViewModel(Size size)
        {
            Size = size;
        }

        public Size Size { get; private set; }

        public static IEnumerable<ResolutionViewModel> LandscapeResolutions
        {
            get
            {
                // Members without trailing digits map to 0 x 0 and are dropped; a new list is
                // built on every get.
                return Enum.GetValues(typeof(JaldeMex.Graphics.Model.Resolution)).Cast<JaldeMex.Graphics.Model.Resolution>()
                    .Select(GetResolution).Where(s => !s.IsEmpty && s != default(Size)).Select(s => new ResolutionViewModel(s)).ToList();
            }
        }

        public static IEnumerable<ResolutionViewModel> PortraitResolutions
        {
            // Each landscape entry is turned upright, so 1024 x 768 becomes 768 x 1024.
            get { return LandscapeResolutions.Select(r => new ResolutionViewModel(new Size(r.Size.Height, r.Size.Width))).ToList(); }
        }

        /// <summary>
        /// The size a project resolution setting names (for example Xga1024x768 gives 1024 x 768); Default gives an
        /// empty size (0, 0).
        /// </summary>
        public static Size GetResolution(JaldeMex.Graphics.Model.Resolution resolution)
        {
            // The $ anchor means digits followed by other text do not match and give 0 x 0.
            var match = Regex.Match(resolution.ToString(), @"(\d+)x(\d+)$");
            return match.Success
                ? new Size(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
                : default(Size);
        }

        public override string ToString()
        {
            // Width and height are joined by the localized separator, with a space on each side.
            return string.Format(CultureInfo.CurrentCulture, "{0} {1} {2}", Size.Width, Resources.ResolutionEditBox_Separator, Size.Height);
        }
    }
}
