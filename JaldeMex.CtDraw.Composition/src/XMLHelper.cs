using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace JaldeMex.CtDraw.Composition
{
	/// <summary>
	/// Helper methods for XML manipulation
	/// </summary>
	internal static class XmlHelper
	{
        #region Private
        /// <summary>
        /// The key is used only so ComputeSignature can run; only the reference digest is returned,
        /// so the signature value itself is never read.
        /// </summary>
        private static readonly AsymmetricAlgorithm rsaKey = new RSACryptoServiceProvider();
        #endregion

        #region Internal/Protected
        /// <summary>
        /// Gets the digest of an XElement
        /// </summary>
        /// <param name="element">The XElement to get digest for</param>
        /// <returns>The digest</returns>
        public static string GetDigest(XElement element)
        {
            if (element == null)
            {
                throw new ArgumentException(@"element");
            }

            var signedXml = new SignedXml((XmlElement)element.GetXmlNode());

			var reference = new Reference();
			// An empty Uri references the whole document, and the enveloped transform leaves any
			// signature element out of the digest.
			reference.Uri = string.Empty;
            var env = new XmlDsigEnvelopedSignatureTransform();

            reference.AddTransform(env);
            signedXml.AddReference(reference);
            signedXml.SigningKey = rsaKey;
            signedXml.ComputeSignature();

			// DigestValue is filled only by ComputeSignature, so this must come after it.
			return Convert.ToBase64String(reference.DigestValue);
		}
        
        /// <summary>
        /// Convert XElement to XmlNode
        /// </summary>
        /// <param name="element">The XElement object</param>
        /// <returns>The XmlNode corresponding to the specified XElement</returns>
        private static XmlNode GetXmlNode(this XElement element)
        {
            // Round-trips through a reader into a fresh XmlDocument, because SignedXml works only
            // on the System.Xml DOM and not on LINQ to XML.
            using (var xmlReader = element.CreateReader())
            {
                var doc = new XmlDocument();
                doc.Load(xmlReader);

                return doc.DocumentElement;
            }
        }
        #endregion
	}
}
