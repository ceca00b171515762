/*
 * Builds a display string of the form "name (version)" from an assignment entity's package name
 * and package file version, leaving either part empty when the object it comes from is missing.
 */
namespace JaldeMex.ValraRio.Controls
{
    using ConfigBrowseProvider.Utilities;
    using JaldeMex.Asb.Deployment.Core.Model;

    public static class AssignmentEntityExtensions
    {
        public static string GetPackageVersionString(this AssignmentEntity assignmentEntity)
        {
            string packageName = string.Empty;
            string version = string.Empty;

            if (assignmentEntity != null)
            {
                if (assignmentEntity.PackageInstance != null && assignmentEntity.PackageInstance.Package != null)
                {
                    packageName = assignmentEntity.PackageInstance.Package.Name;
                }

                if (assignmentEntity.PackageFile != null)
                {
                    // The raw version is parsed with ParseVersion and then shortened with
                    // ToSimpleString before it is placed in the parentheses.
                    version = assignmentEntity.PackageFile.Version.ParseVersion().ToSimpleString();
                }
            }

            // If the entity is null, both parts stay empty and the result is " ()"; if only
            // PackageFile is null, a package named Pump gives "Pump ()".
            return string.Format("{0} ({1})", packageName, version);
        }
    }
}
