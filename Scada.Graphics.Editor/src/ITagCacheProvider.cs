namespace JaldeMex.Graphics.Editor {
  /// <summary>Factory for <see cref="ITagCache">ITagCache</see> instances</summary>
  internal interface ITagCacheProvider {
    /// <summary>Gets a tag cache for the current project (or any provide project).</summary>
    ITagCache GetCache();

    /// <summary>Stops updating the cache, until Resume is called.</summary>
    /// <remarks>
    /// If tags are changed while the cache is suspended, the new tags will not be loaded until the resume
    /// method is also called.
    /// </remarks>
    void Suspend();

    /// <summary>Starts updating the cache again.</summary>
    /// <remarks>
    /// If tags are changed while the cache is suspended, the new tags will be loaded when suspend
    /// is called, and the provided cache will be up to date after resume is called.
    /// </remarks>
    void Resume();
  }
}
