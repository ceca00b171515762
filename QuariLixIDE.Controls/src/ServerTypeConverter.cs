/*
 * WPF binding converter that maps a ServerTypes value to whichever of five brushes has been
 * assigned to the matching property.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace JaldeMex.ValraRio.Controls
{
    public class ServerTypeConverter : IValueConverter
    {
        public DrawingBrush Report { get; set; }

        public DrawingBrush Alarm { get; set; }

        public DrawingBrush Trend { get; set; }

        public DrawingBrush Io { get; set; }

        public DrawingBrush OpcDa { get; set; }


        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // Any value that is not a ServerTypes, including null, yields null, and a brush
            // property left unset also yields null.
            if (!(value is ServerTypes))
            {
                return null;
            }

            var serverType = (ServerTypes)value;
            switch (serverType)
            {
                case ServerTypes.Report:
                    return Report;
                case ServerTypes.Alarm:
                    return Alarm;
                case ServerTypes.Trend:
                    return Trend;
                case ServerTypes.Io:
                    return Io;
                case ServerTypes.OpcDa:
                    return OpcDa;
                default:
                    // A ServerTypes value outside the five cases gets a new empty brush rather
                    // than null.
                    return new DrawingBrush();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
