/*
 * Adapts NamingService for industrial graphics menu names. Names need not contain a letter,
 * spaces, punctuation and symbols count as valid punctuation, and invalid-character errors use a
 * menu-specific message.
 */
using System;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class IndustrialGraphicsMenuNamingService : NamingService
    {
        public IndustrialGraphicsMenuNamingService(Func<string, bool> isUniqueName)
            : base(isUniqueName, 64, new string[0])
        {
            AddErrorOverride(ValidateNameResult.InvalidCharacters, Resources.IndustrialGraphicsMenuInvalidNameError_InvalidCharacters);
        }

        protected override bool MustContainLetter => false;

        protected override bool IsValidPunctuationCharacter(char c)
        {
            return c == ' ' || char.IsPunctuation(c) || char.IsSymbol(c);
        }
    }
}
