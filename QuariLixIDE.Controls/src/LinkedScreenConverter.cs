/*
 * Multi-binding converter where values[0] and values[1] are screen view models. It returns the
 * entry in the first one's LinkedScreens.Screens whose Screen is the second's model object. It
 * returns null when either value is not a ScreenViewModel or no entry matches.
 */
using System;
using System.Globalization;
using System.Linq;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class LinkedScreenConverter : MultiValueConverterBase<LinkedScreenConverter>
    {
        protected override object ConvertCore(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var linked = values[0] as ScreenViewModel;
            var targetScreen = values[1] as ScreenViewModel;
            if (linked == null || targetScreen == null)
            {
                return null;
            }

            return linked.LinkedScreens.Screens.FirstOrDefault(s => s.Screen == targetScreen.ModelObject);
        }
    }
}
