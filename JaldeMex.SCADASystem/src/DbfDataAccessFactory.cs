/*
 * Creates a new, unopened DbfDataAccess on every call, each using the one non-null Encoding given
 * at construction; nothing is cached between calls.
 */
namespace JaldeMex.SCADASystem
{
    using System.Text;

    using Common.ThrowHelper;

    internal class DbfDataAccessFactory : IDbfDataAccessFactory
    {
        public DbfDataAccessFactory(Encoding encoding)
        {
            ThrowHelper.ThrowIfArgumentNull(encoding, "encoding");
            Encoding = encoding;
        }

        public Encoding Encoding { get; private set; }

        public IDbfDataAccess GetDbfDataAccess(string fullDbfPath)
        {
            return new DbfDataAccess(fullDbfPath, Encoding);
        }
    }
}
