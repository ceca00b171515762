/*
 * Naming rules for industrial libraries: names need not contain a letter, and the punctuation
 * check rejects only '$' and backslash, which separates library path segments.
 */
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class IndustrialLibraryNamingService : NamingService
    {
        public IndustrialLibraryNamingService(System.Func<string, bool> isUniqueName)
            : base(isUniqueName, 64, new string[0])
        {
        }

        protected override bool MustContainLetter => false;

        protected override bool IsValidPunctuationCharacter(char character)
        {
            return character != '$' && character != '\\';
        }
    }
}
