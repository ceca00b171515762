using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace JaldeMex.ConfigBrowseProvider.Utilities
{
    /// <summary>Text helpers for configuration values (token lists, version strings, JSON descriptions).</summary>
    public static class StringExtensions
    {
        /// <summary>Splits at the token, trims each part and drops empty parts; a null text gives an empty set.</summary>
        public static HashSet<string> GetTrimmedStringHashSetByToken(this string text, string token)
        {
            return new HashSet<string>((text ?? string.Empty).Split(new[] { token }, StringSplitOptions.None)
                .Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        /// <summary>Reads "1", "1.2", "1.2.3" or "1.2.3.4"; text that is no version throws, as Version.Parse does.</summary>
        public static Version ParseVersion(this string text)
        {
            var trimmed = (text ?? string.Empty).Trim();
            int major;
            if (!trimmed.Contains('.') && int.TryParse(trimmed, out major) && major >= 0)
            {
                return new Version(major, 0);
            }

            return Version.Parse(trimmed);
        }

        /// <summary>The version without its trailing zero parts: 2.0 gives "2", 2.1.0.0 "2.1", 2.0.3.0 "2.0.3".</summary>
        public static string ToSimpleString(this Version version)
        {
            if (version.Revision > 0)
            {
                return version.ToString(4);
            }

            return version.Build > 0 ? version.ToString(3) : version.ToString(version.Minor > 0 ? 2 : 1);
        }

        /// <summary>Deserializes JSON text; empty or invalid JSON gives the default value.</summary>
        public static T ParseJson<T>(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return default(T);
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }
    }
}
