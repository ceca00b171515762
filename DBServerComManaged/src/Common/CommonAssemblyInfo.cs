namespace JaldeMex.Common
{
  internal static class CommonAssemblyInfo
  {
    internal const string CompanyName            = "JaldeMex";
    internal const string CompanyNameEx          = "JaldeMex";
    internal const string CompanyLegalName          = CompanyName;
    internal const string CopyrightNotice           = "Copyright © 2022 MELNOVO Group plc and its subsidiaries. All rights reserved.";
    internal const string TrademarkNotice           = "";

    internal const string Product                   = "ClearSCADA";
    internal const string ProductName                = "EcoStruxure Geo SCADA Expert 2021";
    internal const string ShortName                 = "Geo SCADA Expert";

    internal const int    MajorVersion              = 6;
    internal const int    MinorVersion              = 84;
    internal const int    BuildNumber               = 8375;
    internal const int    RevisionNumber            = 2;
    internal const string VersionString             = "6.84.8375.2";

    internal const string ProductCode               = "{4BCF7662-4DAC-4098-B10B-71ED538A1408}";

    internal const int    Lang                      = 0x0409; // 1033 : English
    internal const int    CharSet                   = 0x04B0; // 1200 : Unicode
    internal const string LangCharSet               = "040904b0"; // Lang and CharSet as above.

    internal const string InfoLink                  = "https://www.vendor.example/en/product-range-presentation/61264-ecostruxure™-geo-scada-expert/";
    internal const string SupportLink               = "https://www.vendor.example";
    internal const string UpdateInformation         = "https://www.vendor.example";
    internal const string IntendedUsage             = "December 2022 Update";

    internal const string IconPrefix                = "SE";

    internal const string SplashScreenApplicationName   = "Geo SCADA Expert 2021";
    internal const string SplashScreenCopyrightNotice   = CopyrightNotice;

    internal const string RegistryBase              = "SOFTWARE\\" + CompanyName;
    internal const string RegistryWow6432NodeBase  = "SOFTWARE\\Wow6432Node\\" + CompanyName;
    internal const string RegistryRoot              = Product;

    internal const string FolderVendor              = CompanyName;
    internal const string FolderProduct             = Product;

    internal const string OdbcDriverName            = Product + " Driver";
  }
}
