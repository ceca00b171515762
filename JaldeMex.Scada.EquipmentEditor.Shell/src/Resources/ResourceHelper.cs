/*
 * Builds a WPF pack URI for a resource compiled into an assembly and loads it as a bitmap, using
 * the calling assembly unless one is passed in.
 */
using System;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Resources
{
    public static class ResourceHelper
    {
        public static BitmapImage LoadBitmapFromResource(string pathInApplication, Assembly assembly = null)
        {
            if (assembly == null)
            {
                assembly = Assembly.GetCallingAssembly();
            }
            // A leading slash is dropped, so "/Resources/Help.png" and "Resources/Help.png" both
            // end the URI in ";component/Resources/Help.png" after the assembly's short name.
            if (pathInApplication[0] == '/')
            {
                pathInApplication = pathInApplication.Substring(1);
            }
            return new BitmapImage(new Uri(@"pack://application:,,,/" + assembly.GetName().Name + ";component/" + pathInApplication, UriKind.Absolute));
        }
    }
}
