using JaldeMex.Graphics.Browser;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>Factory for <see cref="IDataAccess">IDataAccess</see> instances</summary>
    internal interface IDataAccessCache
    {
        /// <summary>Gets a data-access service for a project</summary>
        /// <param name="project">The name of the project</param>
        /// <returns>A data-access service, or null if the project is invalid</returns>
        IDataAccess GetDataAccess(string project);
    }
}
