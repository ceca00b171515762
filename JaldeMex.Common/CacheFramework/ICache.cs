namespace JaldeMex.Common.CacheFramework
{
    /// <summary>
    /// A keyed store of values that may drop entries on its own.
    /// </summary>
    public interface ICache<T>
    {
        bool TryGet(string key, out T value);

        void Set(string key, T value);
    }
}
