/*
 * Wraps a network address node as a browsable entity with an address and a computer name, built
 * either from the node's config entity or from a name alone. Equality and hashing both use Name
 * and Address, ignoring case.
 */
using System;
using System.ComponentModel;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using JaldeMex.ValraRio.Services;
using Node = JaldeMex.ValraRio.Asb.Web.CommonV1.Node;

namespace JaldeMex.ValraRio.Controls
{
	public class NetworkAddressEntity : BaseEntity
  {
    #region Public Constructors

    public NetworkAddressEntity(Node node)
    {
			this.Name = node.Name;
			// Comment, Address and Computer come from the config entity, while Name comes from the
			// node itself.
			var configEntity = node.GetEntity<ConfigBrowseProvider.Entities.NetworkAddressEntity>();
			this.Comment = configEntity.Comment;
      this.Address = configEntity.Address;
      this.Computer = configEntity.Computer;
    }

    /// <summary>
    /// Only Name is set here; Address and Computer stay null.
    /// </summary>
    public NetworkAddressEntity(string name)
		{
      this.Name = name;
    }

    #endregion Public Constructors

    #region Public Properties
    
    public override System.Windows.Media.Visual Icon => IconProvider.Instance.GetIconVector("aaIconWorkstation");

    [Browsable(true)]
    [PropertyMetadata("General",3)]
    public string Address
    {
      get => this.address;
      set => this.SetProperty(ref this.address, value);
    }

    [Browsable(true)]
    [PropertyMetadata("General",4)]
    public string Computer
    {
      get => this.computer;
      set => this.SetProperty(ref this.computer, value);
    }

    #endregion Public Properties

    #region Public Methods
    public override bool Equals(object obj)
    {
      if (object.ReferenceEquals(this, obj))
      {
        return true;
      }

      var other = obj as NetworkAddressEntity;
      if (other == null)
      {
        return false;
      }

      // Computer and Comment are not compared, so names "A" and "a" with the same address count as
      // equal.
      if (string.Compare(this.Name, other.Name, StringComparison.OrdinalIgnoreCase) != 0 || string.Compare(this.Address, other.Address, StringComparison.OrdinalIgnoreCase) != 0)
      {
        return false;
      }

      return true;
    }

    public override int GetHashCode()
    {
      // Adds the type's hash to both parts; a null Name or Address is hashed as an empty string.
      return this.GetType().GetHashCode() + StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty) + StringComparer.OrdinalIgnoreCase.GetHashCode(this.Address ?? string.Empty);
    }

    #endregion Public Methods

    #region Private Fields

    private string address;
    private string computer;

    #endregion Private Fields
  }
}
