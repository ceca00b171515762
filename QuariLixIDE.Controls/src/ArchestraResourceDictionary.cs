namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.IO;
    using System.Windows;

    internal static class ArchestraResourceDictionary
    {
        /// <summary>
        /// A failed load is swallowed, leaving an empty dictionary rather than failing type
        /// initialization.
        /// </summary>
        static ArchestraResourceDictionary()
        {
            ResourceDictionary = new ResourceDictionary();

            try
            {
                ResourceDictionary.Source = new Uri(GenericConstants.IconResourcesUri, UriKind.RelativeOrAbsolute);
            }
            catch (UriFormatException)
            {
                // This should never happen because we are using a constant in the code above for the IconResourceUri.

                // An alternative approach is to throw an ApplicationInitializationException exception;
                // however, the cost of doing that does not seem to be worth it.
            }
            catch (FileNotFoundException)
            {
                // If this fails make sure the ArchestrA.Visualization.CommonResources project is referenced in the app.xaml file before ValraRio.Controls.
            }
        }

        public static ResourceDictionary ResourceDictionary { get; private set; }
    }
}
