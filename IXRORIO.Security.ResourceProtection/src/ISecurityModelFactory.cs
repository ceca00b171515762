/*
 * Creates a new security model, or loads one stored under a key.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecurityModelFactory
    {
        ISecurityModel CreateSecurityModel();
        ISecurityModel LoadSecurityModel(string key);
    }
}
