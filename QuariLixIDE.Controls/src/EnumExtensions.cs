/*
 * Looks up a localized label under the key "<value>_Label", for example "Running_Label" for
 * Running, and falls back to the value's name.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;

    public static class EnumExtensions
    {
        public static string GetLocalString(this Enum enumValue)
        {
            return Resources.ResourceManager.GetString(enumValue + "_Label") ?? enumValue.ToString();
        }
    }
}
