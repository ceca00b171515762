using JaldeMex.SCADASystem;
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// A read-only list of entity fields, also accessible by field name.
    /// </summary>
    public interface IReadOnlyEntityFields : IReadOnlyList<IField>
    {
        /// <summary>
        /// Fields can be reached by list position or by name.
        /// </summary>
        IField this[string name] { get; }
    }
}
