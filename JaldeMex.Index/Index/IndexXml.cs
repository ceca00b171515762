using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JaldeMex.Index
{
    /// <summary>
    /// The .xml file beside an .ndx index: the last write times (UTC) of the index and of its dbf when
    /// the index was built, as <c>&lt;Index&gt;&lt;LastIndexTime Ndx="..." Dbf="..."/&gt;&lt;/Index&gt;</c>.
    /// </summary>
    public class IndexXml
    {
        public IndexXml(string path)
        {
            this.Path = path;
        }

        public string Path { get; }

        /// <summary>False when the file or its time stamps are missing; a malformed file throws XmlException.</summary>
        public bool GetLastIndexTime(out DateTime lastNdxTime, out DateTime lastDbfTime)
        {
            lastNdxTime = DateTime.MinValue;
            lastDbfTime = DateTime.MinValue;
            if (!File.Exists(this.Path))
            {
                return false;
            }

            var element = XDocument.Load(this.Path).Root?.Element("LastIndexTime");
            if (element?.Attribute("Ndx") == null || element.Attribute("Dbf") == null)
            {
                return false;
            }

            lastNdxTime = DateTime.Parse((string)element.Attribute("Ndx"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            lastDbfTime = DateTime.Parse((string)element.Attribute("Dbf"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return true;
        }

        public void SetUpdateTime(DateTime ndxTime, DateTime dbfTime)
        {
            new XDocument(new XElement(
                "Index",
                new XElement(
                    "LastIndexTime",
                    new XAttribute("Ndx", ndxTime.ToString("o", CultureInfo.InvariantCulture)),
                    new XAttribute("Dbf", dbfTime.ToString("o", CultureInfo.InvariantCulture))))).Save(this.Path);
        }
    }

    public static class IndexXmlFactory
    {
        public static IndexXml CreateIndexXml(string repositoryPath, string repositoryName)
        {
            return new IndexXml(System.IO.Path.Combine(repositoryPath, repositoryName + ".xml"));
        }
    }

    public static class IndexXmlWrapper
    {
        /// <summary>True when the index and its dbf are unchanged since the index was built.</summary>
        public static bool IndexIsCurrent(string repositoryPath, string repositoryName)
        {
            string ndx = System.IO.Path.Combine(repositoryPath, repositoryName + ".ndx");
            if (!File.Exists(ndx))
            {
                return false;
            }

            try
            {
                return IndexXmlFactory.CreateIndexXml(repositoryPath, repositoryName).GetLastIndexTime(out DateTime lastNdx, out DateTime lastDbf)
                    && lastNdx == File.GetLastWriteTimeUtc(ndx)
                    && lastDbf == File.GetLastWriteTimeUtc(FindDbf(repositoryPath, repositoryName));
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        /// <summary>The table's dbf, whatever the case of its name on a case-sensitive file system.</summary>
        private static string FindDbf(string repositoryPath, string repositoryName)
        {
            string expected = System.IO.Path.Combine(repositoryPath, repositoryName + ".dbf");
            return File.Exists(expected) || !Directory.Exists(repositoryPath)
                ? expected
                : Directory.EnumerateFiles(repositoryPath).FirstOrDefault(f => string.Equals(System.IO.Path.GetFileName(f), repositoryName + ".dbf", StringComparison.OrdinalIgnoreCase)) ?? expected;
        }
    }
}
