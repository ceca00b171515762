/*
 * Holds string constants shared within the assembly: the pack URI of the icon resource dictionary
 * and two logging category names.
 */
namespace JaldeMex.ValraRio.Controls
{
    internal class GenericConstants
    {
        internal const string IconResourcesUri = "pack://application:,,,/ArchestrA.Visualization.CommonResources;component/Icons/seITA2Icons.xaml";

        internal const string DeploymentLoggingCategory = "Deployment";
        internal const string SystemModelLoggingCategory = "System Model";
    }
}
