using System;
using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Tells the Proj adapters how to filter Proj results.
    /// Note: These are DBF-type filters:
    /// e.g. zzz.dbf \ zzzx.dbf
    ///  V6+: TORLEREN\...,
    ///  MP+: TORLEREN\...
    /// </summary>
    public interface IEntityFilter : IEquatable<IEntityFilter>
    {
        /// <summary>
        /// The fields that this entity filter accesses.
        /// </summary>
        IEnumerable<String> Fields { get; }

        /// <summary>
        /// Given an IEnumerable source, filter the source 
        /// and return the filtered result.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        IEnumerable<IEntity> Filter(IEnumerable<IEntity> source);

        /// <summary>
        /// Given an IEnumerable source, filter the source based on project names only
        /// and return the filtered result.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        IEnumerable<IEntity> FilterByProjectName(IEnumerable<IEntity> source);
    }
}
