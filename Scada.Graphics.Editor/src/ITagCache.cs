using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Graphics.Editor {
  /// <summary>A cached list of tags for a project.</summary>
  internal interface ITagCache {
    /// <summary>A list of cluster names.</summary>
    IReadOnlyCollection<string> Clusters { get; }
    
    /// <summary>A list of VARIABLE tags ordered by name.</summary>
    ILookup<string, TagInfo> VariableTagsByName { get; }
    
    /// <summary>A list of VARIABLE tags ordered by equipment name.</summary>
    ILookup<string, TagInfo> VariableTagsByEquipment { get; }
    
    /// <summary>A list of equipment tags ordered by full name.</summary>
    ILookup<string, EquipmentInfo> Equipments { get; }
  }
}
