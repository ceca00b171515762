using System.Collections.Generic;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Exposes methods to provide field value enumerations
    /// </summary>
    public interface IEnumerationProvider
    {
        /// <summary>
        /// Loads all enumerations
        /// </summary>
        Task LoadAsync();

        /// <summary>
        /// Gets values for field enumeration
        /// </summary>
        IList<string> GetFieldEnumeration(IFieldDefinition fieldDefinition, IEntity parentEntity);
    }
}
