namespace JaldeMex.Asb.Core
{
    /// <summary>
    /// Hands out a connection (a client or provider) of type T, so callers can be given another
    /// implementation, e.g. in tests.
    /// </summary>
    public interface IRepositoryConnectionFactory<T>
    {
        T OpenConnection();
    }
}
