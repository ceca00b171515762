/*
 * Turns an item name into a TagReference. A leading segment before the first dot that matches a
 * configured cluster name, ignoring case, becomes the cluster. The rest of the name becomes the
 * tag.
 */
namespace Torleren.PSI.IxrorioClient.Helper;

using System;
using System.Linq;
using Torleren.Platform.PSI;
using Torleren.PSI.PsiConfig;

/// <summary>
/// Tag Helper class help to specify the tag reference.
/// </summary>
public static class TagHelper
{
    /// <summary>
    /// Get the tag reference.
    /// </summary>
    /// <param name="itemName"> item name. </param>
    /// <param name="projectConfiguration"> project configuration. </param>
    /// <returns> tag reference. </returns>
    public static TagReference TagReference(this string itemName, IProjectConfiguration projectConfiguration)
    {
        if (itemName == null) throw new ArgumentNullException(nameof(itemName));
        if (projectConfiguration == null) throw new ArgumentNullException(nameof(projectConfiguration));

        // With a cluster named "Plant1", the name "plant1.Area.Tag" gives cluster "plant1" and tag
        // "Area.Tag". The name "Other.Tag" gives TagReference("Other.Tag").
        if (itemName.ContainsClusterName(projectConfiguration))
        {
            return new TagReference(itemName.ClusterName(projectConfiguration), itemName.TagName(projectConfiguration));
        }

        return new TagReference(itemName);
    }

    private static bool ContainsClusterName(this string itemName, IProjectConfiguration projectConfiguration)
    {
        var containsClusterName = false;
        // Only the first segment is compared, and a name with no dot never counts as containing a
        // cluster.
        var parts = itemName.Split('.');
        if (parts.Length > 1)
        {
            if (projectConfiguration.Clusters.Any(cluster => cluster.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase)))
            {
                containsClusterName = true;
            }
        }

        return containsClusterName;
    }

    private static string ClusterName(this string itemName, IProjectConfiguration projectConfiguration)
    {
        // ClusterName and TagName each repeat the cluster check, so one TagReference call scans
        // the cluster list three times.
        if (!ContainsClusterName(itemName, projectConfiguration))
        {
            return null;
        }

        return itemName.Split('.')[0];
    }

    private static string TagName(this string itemName, IProjectConfiguration projectConfiguration)
    {
        if (!ContainsClusterName(itemName, projectConfiguration))
        {
            return itemName;
        }

        // Slicing after the first dot keeps any later dots inside the tag name.
        return itemName[(itemName.IndexOf('.', StringComparison.Ordinal) + 1)..];
    }
}
