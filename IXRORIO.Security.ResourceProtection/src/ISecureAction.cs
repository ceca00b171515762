/*
 * Exposes only the name of an action that roles may be allowed to execute.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecureAction
    {
        string Name { get; }
    }
}
