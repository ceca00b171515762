/*
 * Specializes the general name validator for graphic names: it caps length at 32, loads reserved
 * words from a resource, allows '#', '$' and '_' as extra characters but rejects '$' as the first
 * one, and swaps in its own messages for three failure kinds.
 */
using Resources = JaldeMex.ValraRio.Controls.Properties.Resources;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class IndustrialGraphicNamingService : NamingService
    {
        /// <summary>
        /// Removing line feeds and then splitting on carriage returns turns a resource with one
        /// word per line into an array of words.
        /// </summary>
        private static readonly string[] reservedWords = Resources.ReservedWords.Replace("\n", string.Empty).Split(new char[] { '\r' });

        internal IndustrialGraphicNamingService(System.Func<string, bool> isUniqueName)
            : base(isUniqueName, 32, reservedWords)
        {
            AddErrorOverride(ValidateNameResult.InvalidCharacters, Resources.IndustrialGraphicInvalidNameError_InvalidCharacters);
            AddErrorOverride(ValidateNameResult.InvalidLeadingCharacter, Resources.IndustrialGraphicInvalidNameError_InvalidLeadingCharacter);
            AddErrorOverride(ValidateNameResult.MatchesReservedWord, Resources.IndustrialGraphicInvalidNameError_MatchesReservedWord);
        }

        protected override bool IsValidPunctuationCharacter(char character)
        {
            return character == '#' || character == '$' || character == '_';
        }

        protected override bool IsValidLeadingCharacter(char character)
        {
            // Don't allow names like $SOME_TEXT
            return character != '$';
        }
    }
}
