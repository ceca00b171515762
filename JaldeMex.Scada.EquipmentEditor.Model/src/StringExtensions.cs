using System;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public static class StringExtensions
    {
        /// <summary>
        /// Adds a counter through format until predicate reports the name free. With "{0}_{1}",
        /// when "pump" and "pump_1" are taken, the result is "pump_2"; a free base name is returned
        /// unchanged.
        /// </summary>
        public static string MakeUnique(this string baseName, string format, Predicate<string> predicate)
        {
            var i = 0;
            var newName = baseName;
            while (predicate(newName))
            {
                newName = string.Format(format, baseName, ++i);
            }

            return newName;
        }
    }
}
