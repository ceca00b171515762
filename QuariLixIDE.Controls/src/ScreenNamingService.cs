/*
 * Validates screen names through the base naming service. Underscore is the only accepted
 * punctuation, and a name must start with a letter or an underscore. Invalid-character and
 * invalid-leading-character results are reported with screen-specific messages.
 */
using System;

namespace JaldeMex.ValraRio.Controls;

internal sealed class ScreenNamingService : NamingService
{
    public ScreenNamingService(Func<string, bool> isUniqueName)
        : base(isUniqueName, 32, new string[0])
    {
        AddErrorOverride(ValidateNameResult.InvalidCharacters, Resources.ScreenInvalidNameError_InvalidCharacters);
        AddErrorOverride(ValidateNameResult.InvalidLeadingCharacter, Resources.ScreenInvalidNameError_InvalidLeadingCharacter);
    }

    protected override bool IsValidPunctuationCharacter(char character)
    {
        return character == '_';
    }

    protected override bool IsValidLeadingCharacter(char character)
    {
        return char.IsLetter(character) || character == '_';
    }
}
