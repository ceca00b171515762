using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldeMex.ValraRio.Controls.Menu
{
  /// <summary>
  /// Represent a node of the tree view and it is used to load and dump the content to Json object
  /// </summary>
  public class IndustrialGraphicsMenuNode
  {
    /// <summary>
    /// The Root node of Json Menu tree
    /// </summary>
    public const int RootId = 0;
    /// <summary>
    /// Process-wide counter with no locking; ids stay unique only while nodes are created on one
    /// thread.
    /// </summary>
    static int idGenerator = 0;

    public IndustrialGraphicsMenuNode() : this(null)
    {
    }

    /// <summary>
    /// Construct a Json Menu node
    /// </summary>
    public IndustrialGraphicsMenuNode(string description)
    {
      Type = IndustrialGraphicsMenuNodeType.Container;
      Name = string.Empty;
      // Ids start at 1 after a reset to 0, so no new node gets RootId.
      Id = ++idGenerator;
      // With no description, a default name is built from the id, so the first node becomes item
      // 1.
      Desc = description ?? string.Format(Resources.IndustrialGraphicsMenu_NewItemName, Id);
      Icon = null;
      Priority = 0;
      ParentId = RootId;
      UniqueKeyId = Id;
      Children = new List<IndustrialGraphicsMenuNode>();
    }

    /// <summary>
    /// A enum value represent the type of node, it can be Container, Leaf or HomeSymbol.
    /// </summary>
    [DataMember(Name = "Type")]
    public IndustrialGraphicsMenuNodeType Type { get; set; }

    /// <summary>
    /// The name of the page
    /// </summary>
    [DataMember(Name = "Name")]
    public string Name { get; set; }

    /// <summary>
    /// The index number of the node
    /// </summary>
    [DataMember(Name = "Id")]
    public int Id { get; set; }

    /// <summary>
    /// The display name of the node, it should be locaizable string
    /// </summary>
    [DataMember(Name = "Desc")]
    public string Desc { get; set; }

    /// <summary>
    /// The icon of the node, the value is reserved.
    /// </summary>
    [DataMember(Name = "Icon")]
    public string Icon { get; set; }

    /// <summary>
    /// The priority of the node, the value is reserved.
    /// </summary>
    [DataMember(Name = "Priority")]
    public int Priority { get; set; }

    /// <summary>
    /// The parent Id(the index number) of the parent node
    /// </summary>
    [DataMember(Name = "ParentId")]
    public int ParentId { get; set; }

    /// <summary>
    /// Reserved. In most case, it has the same value of Id
    /// </summary>
    [DataMember(Name = "UniqueKeyId")]
    public int UniqueKeyId { get; set; }

    /// <summary>
    /// The list of child nodes
    /// </summary>
    [DataMember(Name = "Children")]
    public List<IndustrialGraphicsMenuNode> Children { get; set; }

    /// <summary>
    /// Reset the id generator back
    /// </summary>
    /// <param name="id">The value to be set of id generator to </param>
    public static void SetCurrentId(int id)
    {
      // Call this after loading a menu, with its highest id, so new nodes do not reuse existing
      // ids.
      idGenerator = id;
    }
  }
}
