namespace JaldeMex.Common.Language
{
    /// <summary>
    /// Which code page of the system locale text is read and written in. The callers name the same
    /// three choices in several spellings, so each spelling is an alias of one value.
    /// </summary>
    public enum CodePageType
    {
        /// <summary>The process default (the system's primary ANSI encoding); also the default value.</summary>
        None = 0,
        Primary = None,

        /// <summary>The ANSI code page of the system locale.</summary>
        ANSI = 1,
        Ansi = ANSI,
        AnsiCodePage = ANSI,

        /// <summary>The OEM (DOS) code page of the system locale.</summary>
        OEM = 2,
        Oem = OEM,
        OemCodePage = OEM,
    }
}
