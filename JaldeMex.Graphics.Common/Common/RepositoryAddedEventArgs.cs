using System;

namespace JaldeMex.Graphics.Common
{
    /// <summary>A repository a factory has just created.</summary>
    public class RepositoryAddedEventArgs : EventArgs
    {
        public RepositoryAddedEventArgs(IGalaxyRepository repository)
        {
            this.Repository = repository;
        }

        public IGalaxyRepository Repository { get; }
    }
}
