using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ThrowHelper = JaldeMex.Common.ThrowHelper.ThrowHelper;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Hash generator that caches the generated MD5 for repeated strings, for use during tag parsing
    /// </summary>
    internal class CachedMd5HashGenerator : IStringHashGenerator
    {
        #region Private
        /// <summary>
        /// The cache is never trimmed and has no lock, so the instance is only for single-threaded
        /// use while it grows with every distinct input.
        /// </summary>
        private readonly Dictionary<string, string> cachedMd5Hashes = new Dictionary<string, string>();
        /// <summary>
        /// A single shared HashAlgorithm instance is not safe for concurrent ComputeHash calls.
        /// </summary>
        private readonly HashAlgorithm md5HashAlgorithm = MD5.Create();
        /// <summary>
        /// Passing true makes the lazy initialisation thread-safe. Only creation of the instance is
        /// protected, not its use.
        /// </summary>
        private static readonly Lazy<IStringHashGenerator> instance = new Lazy<IStringHashGenerator>(() => new CachedMd5HashGenerator(), true);
        #endregion

        #region Private/Protected
        /// <summary>
        /// Initializes an instance of CachedMd5HashGenerator
        /// </summary>
        private CachedMd5HashGenerator()
        {
        }
        #endregion

        #region Public
        /// <summary>
        /// Gets the singleton instance of CachedMd5HashGenerator
        /// </summary>
        public static IStringHashGenerator Instance
        {
            get
            {
                return instance.Value;
            }
        }
        /// <summary>
        /// Generates a hash for the input string
        /// </summary>
        /// <param name="input">The string to generate hash for</param>
        /// <param name="maxHashLength">The maximum hash length</param>
        /// <returns>The MD5 hash of the specified string</returns>
        public string GenerateHash(string input, int maxHashLength)
        {
            ThrowHelper.ThrowIfArgumentNull(input, "input");
            ThrowHelper.ThrowArgumentException(input.Length == 0, "input", "Input should not be empty string.");

            string hash;
            if (!cachedMd5Hashes.TryGetValue(input, out hash))
            {
                // Convert the input string to a byte array and compute the hash
                var data = md5HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

                // Create a new StringBuilder to collect the bytes and create a string
                var builder = new StringBuilder();

                // Loop through each byte of the hashed data and format each one as a hexadecimal string
                foreach (var b in data)
                {
                    // Two lowercase hex digits per byte, so the full MD5 hash is always 32
                    // characters.
                    builder.Append(b.ToString("x2"));
                }

                // Return the hex string
                hash = builder.ToString();

                // Cache it
                cachedMd5Hashes[input] = hash;
            }

            // Return the hash
            if (hash.Length <= maxHashLength)
            {
                return hash;
            }
            return hash.Substring(0, maxHashLength);
        }
        #endregion
    }
}
