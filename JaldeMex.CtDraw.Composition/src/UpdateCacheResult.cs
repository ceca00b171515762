namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The result of a cache update.
    /// </summary>
    public sealed class UpdateCacheResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateCacheResult"/> class with the given arguments.
        /// </summary>
        /// <param name="cache"></param>
        public UpdateCacheResult(ICompositionCache cache) : this(cache, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateCacheResult"/> class with the given arguments.
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="exception"></param>
        public UpdateCacheResult(ICompositionCache cache, InvalidCacheStoreException exception)
        {
            this.Cache = cache;
            this.Exception = exception;
        }

        /// <summary>
        /// Gets the cache.
        /// </summary>
        public ICompositionCache Cache { get; private set; }

        /// <summary>
        /// Gets the exception if any.
        /// </summary>
        public InvalidCacheStoreException Exception { get; private set; }
    }
}
