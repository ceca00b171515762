/*
 * Validates and generates names against an ordered list of rules built in the constructor, each
 * pairing a test with the failure it reports. ValidateName returns the failure of the first rule
 * that matches, so earlier rules shield later ones. GenerateDefaultName appends rising numbers to
 * a base name until the caller-supplied uniqueness check accepts one. Subclasses widen or narrow
 * the allowed characters through the virtual hooks and replace messages through AddErrorOverride,
 * which GetErrorMessage consults before its built-in texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resources = JaldeMex.ValraRio.Controls.Properties.Resources;

namespace JaldeMex.ValraRio.Controls
{
    public class NamingService : INamingService
    {
        /// <summary>
        /// Order matters: the empty test runs first, so the later tests that read n[0] or n.Length
        /// never see a null or empty name, and the uniqueness callback runs last.
        /// </summary>
        private readonly IList<(Func<string, bool> Rule, ValidateNameResult ErrorResult)> rules;
        private readonly Func<string, bool> isUniqueName;
        private readonly IDictionary<ValidateNameResult, string> errorOverrides = new Dictionary<ValidateNameResult, string>();

        public NamingService(Func<string, bool> isUniqueName, int maxNameLength, string[] reservedWords)
        {
            this.isUniqueName = isUniqueName;
            MaxNameLength = maxNameLength;

            rules = new List<(Func<string, bool> Rule, ValidateNameResult ErrorResult)>
            {
                ((string n) => string.IsNullOrEmpty(n), ValidateNameResult.Empty),
                ((string n) => n.Length > MaxNameLength, ValidateNameResult.TooLong),
                ((string n) => n.Any(c => !IsValidCharacter(c)), ValidateNameResult.InvalidCharacters),
                ((string n) => !IsValidLeadingCharacter(n[0]), ValidateNameResult.InvalidLeadingCharacter),
                ((string n) => MustContainLetter && n.All(c => !char.IsLetter(c)), ValidateNameResult.ContainsNoLetters),
                ((string n) => reservedWords.Any(w => n.Equals(w, StringComparison.CurrentCultureIgnoreCase)), ValidateNameResult.MatchesReservedWord),
                ((string n) => !this.isUniqueName(n), ValidateNameResult.NotUnique),
            };
        }

        public int MaxNameLength { get; }

        protected virtual bool MustContainLetter { get { return true; } }

        public string GenerateDefaultName(string baseName)
        {
            // Example: with baseName "Page" it tries "Page1", "Page2" and so on. Once the number
            // makes the name longer than MaxNameLength the loop stops, and null means no unique
            // name fitted.
            for (int i = 1; i < int.MaxValue; i++)
            {
                string name = baseName + i.ToString();
                if (name.Length > MaxNameLength)
                {
                    break;
                }

                if (isUniqueName(name))
                {
                    return name;
                }
            }

            return null;
        }

        public ValidateNameResult ValidateName(string name)
        {
            // FirstOrDefault yields a tuple with a null Rule when no rule matches, while every
            // real entry has a non-null Rule, so inequality with default means some rule failed.
            var ruleResult = rules.FirstOrDefault(entry => entry.Rule(name));
            if (!ruleResult.Equals(default((Func<string, bool> Rule, ValidateNameResult ErrorResult))))
            {
                return ruleResult.ErrorResult;
            }

            return ValidateNameResult.Success;
        }

        /// <summary>
        /// Letters of any script and decimal digits pass, and invisible categories fail. Everything
        /// else, such as punctuation, symbols and spaces, is left to IsValidPunctuationCharacter,
        /// which rejects it by default.
        /// </summary>
        public bool IsValidCharacter(char character)
        {
            switch (char.GetUnicodeCategory(character))
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                case UnicodeCategory.DecimalDigitNumber:
                    return true;

                // These unicode categories should be invisible characters so don't allow them
                case UnicodeCategory.LineSeparator:
                case UnicodeCategory.ParagraphSeparator:
                case UnicodeCategory.Control:
                case UnicodeCategory.Format:
                case UnicodeCategory.Surrogate:
                case UnicodeCategory.PrivateUse:
                    return false;

                default:
                    break;
            }

            return IsValidPunctuationCharacter(character);
        }

        /// <summary>
        /// Overrides win over the built-in texts. Results with no case below, such as
        /// InvalidCharacters, need an override, or NotImplementedException is thrown.
        /// </summary>
        public string GetErrorMessage(ValidateNameResult result)
        {
            string overriddenMessage;
            if (errorOverrides.TryGetValue(result, out overriddenMessage))
            {
                return overriddenMessage;
            }

            switch (result)
            {
                case ValidateNameResult.Success: return string.Empty;
                case ValidateNameResult.Empty: return Resources.InvalidNameError_Empty;
                case ValidateNameResult.TooLong: return string.Format(Resources.InvalidNameError_TooLong, MaxNameLength);
                case ValidateNameResult.ContainsNoLetters: return Resources.InvalidNameError_ContainsNoLetter;
                case ValidateNameResult.MatchesReservedWord: return Resources.InvalidNameError_MatchesReservedWord;
                case ValidateNameResult.NotUnique: return Resources.InvalidNameError_NotUnique;

                default: throw new NotImplementedException();
            }
        }

        protected virtual bool IsValidPunctuationCharacter(char character)
        {
            return false;
        }

        protected virtual bool IsValidLeadingCharacter(char character)
        {
            return true;
        }

        /// <summary>
        /// A later call for the same result replaces the earlier message.
        /// </summary>
        protected void AddErrorOverride(ValidateNameResult result, string message)
        {
            errorOverrides[result] = message;
        }
    }
}
