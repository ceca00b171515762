using System;
using System.Collections.Generic;

namespace Torleren.PelnoVik.ZalvoTo
{
internal class Aboutbox
{
    private static string _xml;
    private static string _schema;
    private string _caption;
    private string _urlLink;
    private string _iconLoc;
    private string _brandLogoLoc;
    private string _productName;
    private string _version;
    private string _copyright;
    private Dictionary<string, TermFileInfo> _eulas;
    private Dictionary<string, TermFileInfo> _countrySpecificClauses;

    /// <summary>
    /// Set to false by ValidationCallBack, so a caller must set it to true before validating and
    /// read it afterwards.
    /// </summary>
    public static bool _validFlag;

    public static String Xml
    {
        get { return _xml; }
        set { _xml = value; }
    }
    public static String Schema
    {
        get { return _schema; }
        set { _schema = value; }
    }

    public string IconLoc
    {
        get { return _iconLoc; }
        set { _iconLoc = value; }
    }
    public Dictionary<string, TermFileInfo> Eulas
    {
        get { return _eulas; }
        set { _eulas = value; }
    }
    public Dictionary<string, TermFileInfo> CountrySpecificClauses
    {
        get { return _countrySpecificClauses; }
        set { _countrySpecificClauses = value; }
    }
    public string Caption
    {
        get { return _caption; }
        set { _caption = value; }
    }
    public string UrlLink
    {
        get { return _urlLink; }
        set { _urlLink = value; }
    }
    public string BrandLogoLoc
    {
        get { return _brandLogoLoc; }
        set { _brandLogoLoc = value; }
    }
    public string ProductName
    {
        get { return _productName; }
        set { _productName = value; }
    }
    public string Version
    {
        get { return _version; }
        set { _version = value; }
    }
    public string Copyright
    {
        get { return _copyright; }
        set { _copyright = value; }
    }

    /// <summary>
    /// Has the shape of an XML schema validation handler. Any warning or error clears _validFlag.
    /// </summary>
    private void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs e)
    {
        _validFlag = false;
    }
}
}
