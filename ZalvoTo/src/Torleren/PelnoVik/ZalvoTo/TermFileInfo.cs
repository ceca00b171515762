/*
 * Pairs a term document's name with its path relative to a base folder.
 */
namespace Torleren.PelnoVik.ZalvoTo
{
internal class TermFileInfo
{
    public string _termName;

    public string _location;
}
}
