using System.Globalization;
using System.Text;

namespace JaldeMex.Common.Language
{
    /// <summary>
    /// Gives the text encoding of a code page of the system locale (the locale Windows uses for
    /// programs that are not Unicode).
    /// </summary>
    public class EncodingHelper
    {
        public Encoding GetEncodingForSystemLocale(CodePageType codePageType)
        {
#if NETCOREAPP
            // .NET Core knows only the Unicode encodings until the code-page provider is added.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
            var textInfo = CultureInfo.InstalledUICulture.TextInfo;
            switch (codePageType)
            {
                case CodePageType.ANSI:
                    return Encoding.GetEncoding(textInfo.ANSICodePage);
                case CodePageType.OEM:
                    return Encoding.GetEncoding(textInfo.OEMCodePage);
                default:
                    return Encoding.Default;
            }
        }
    }
}
