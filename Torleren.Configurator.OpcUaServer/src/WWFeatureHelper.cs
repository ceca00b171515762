/*
 * Supplies shared status values, a logger and a help viewer to the configurator pages. The product
 * name is picked once, when the type first initializes, from a registry OEM value under the key
 * for the assembly's major.minor version. Each logger writes every entry as a Product/Feature XML
 * document to Trace under the "log" category. The help viewer finds the help file through the
 * install BinFolder registry value, sets up the native help library once in its constructor, and
 * opens topics by their numeric HelpTopicId value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Linq;

using Microsoft.Win32;

namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Supported AttributeNameEnum
    /// </summary>
    public enum AttributeNameEnum
    {
        /// <summary>
        /// GetName turns these into upper-case keys, for example FeatureName becomes "FEATURENAME".
        /// </summary>
        Status,

        FeatureName,

        ProductName,

        VersionString,
    }

    /// <summary>
    /// WWFeature status
    /// </summary>
    public enum StatusEnum
    {
        /// <summary>
        /// Not Configured
        /// </summary>
        NotConfigured,

        /// <summary>
        /// Configured
        /// </summary>
        Configured,

        /// <summary>
        /// Error
        /// </summary>
        Error,

        /// <summary>
        /// Warning
        /// </summary>
        Warning,
    }

    /// <summary>
    /// WWFeatureLogger interface
    /// </summary>
    public interface IWWFeatureLogger
    {
        /// <summary>
        /// The name of the product
        /// </summary>
        string ProductName { get; set; }

        /// <summary>
        /// The name of the feature
        /// </summary>
        string FeatureName { get; set; }

        /// <summary>
        /// Write the text representation of the specified values, followed by the current line terminator, to the standard output stream.
        /// </summary>
        /// <param name="longMessage">Used to describe an event in the log file</param>
        /// <param name="shortMessage">Used to describe an event in the Event Viewer tool.</param>
        /// <param name="action">Packing page text</param>
        /// <param name="messageType">"Success" | "Info" | "Warning" | "Error"</param>
        void WriteLine(string longMessage, string shortMessage, string action, string messageType);
    }

    /// <summary>
    /// Source: Plant and Automation Framework docs.
    /// </summary>
    public static class WWFeatureHelper
    {
        /// <summary>
        /// A static auto-property initializer, so the registry is read once per process and later
        /// registry changes are not seen.
        /// </summary>
        public static string ProductName { get; } = IsPowerScadaInstalled() ? "Power Operation" : "Plant SCADA";

        /// <summary>
        /// Works for any enum through the Enum base type. Example: StatusEnum.NotConfigured gives
        /// "NOTCONFIGURED"; null gives an empty string.
        /// </summary>
        public static string GetName(this Enum enumValue)
        {
            if (enumValue == null)
            {
                return string.Empty;
            }

            return enumValue.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Produces lower-case names without separators. A value cast from an integer outside the
        /// four members throws NotImplementedException.
        /// </summary>
        public static string StatusAsString(StatusEnum status)
        {
            string statusAsString = null;
            switch (status)
            {
                case StatusEnum.NotConfigured:
                    statusAsString = "notconfigured";
                    break;

                case StatusEnum.Configured:
                    statusAsString = "configured";
                    break;

                case StatusEnum.Error:
                    statusAsString = "error";
                    break;

                case StatusEnum.Warning:
                    statusAsString = "warning";
                    break;

                default:
                    throw new NotImplementedException();
            }

            return statusAsString;
        }

        public static IWWFeatureLogger CreateLogger(string featureName)
        {
            // Every logger gets the product name computed at type initialization; only the feature
            // name varies.
            return new WWFeatureLogger(ProductName, featureName);
        }

        public static IHelpViewer CreateHelpViewer()
        {
            return new HtmlFileViewer();
        }

        private static bool IsPowerScadaInstalled()
        {
            // Get oem
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Build and revision are dropped, so every build with the same major and minor reads
            // the same registry key.
            var versionString = string.Format("{0}.{1}", version.Major, version.Minor);
            // Registry.GetValue returns null when the key or value is missing, and that case ends
            // in false below.
            var oem = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torleren\SCADA Installs\" + versionString, "OEM", null);
            // The value must parse as an integer and equal this fixed code. A missing or
            // non-numeric value gives the other product name.
            return oem != null && int.TryParse(oem.ToString(), out var value) && value == 54145;
        }

        private class WWFeatureLogger : IWWFeatureLogger
        {
            public WWFeatureLogger(string productName, string featureName)
            {
                ProductName = productName;
                FeatureName = featureName;
            }

            public string ProductName { get; set; }

            public string FeatureName { get; set; }

            public void WriteLine(string longMessage, string shortMessage, string action, string messageType)
            {
                // Uses the "log" category; where entries end up depends on the configured trace
                // listeners.
                Trace.WriteLine(Format(longMessage, shortMessage, action, messageType), "log");
            }

            private string Format(string longMessage, string shortMessage, string action, string messageType)
            {
                // Builds <Product><ProductName/><Feature>…</Feature></Product>, with the per-entry
                // fields nested under Feature.
                XElement rootEle = new XElement("Product");

                rootEle.Add(new XElement("ProductName", ProductName));

                XElement featureEle = new XElement("Feature");
                featureEle.Add(new XElement("FeatureName", FeatureName));
                // The user comes from the process's Windows identity at write time, not from a
                // parameter.
                featureEle.Add(new XElement("UserName", WindowsIdentity.GetCurrent().Name));
                featureEle.Add(new XElement("LongMessage", longMessage));
                // Uses a local-time, 14-digit stamp with the invariant culture; for example,
                // 14:05:09 gives a string ending in 140509.
                featureEle.Add(new XElement("Time", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
                featureEle.Add(new XElement("ShortMessage", shortMessage));
                featureEle.Add(new XElement("Action", action));
                featureEle.Add(new XElement("MessageType", messageType));

                rootEle.Add(featureEle);

                return rootEle.ToString();
            }
        }

        private class HtmlFileViewer : IHelpViewer
        {
            /// <summary>
            /// This stays false unless the help file exists and native initialization has run;
            /// while it is false, ShowHelp does nothing.
            /// </summary>
            private readonly bool canShowHelp;

            public HtmlFileViewer()
            {
                string binPath = GetBinPath();

                if (binPath != null)
                {
                    string helpFilePath = Path.Combine(binPath, @"Help\SCADA Help\Default.htm");
                    if (File.Exists(helpFilePath))
                    {
                        // Runs once per viewer instance. If the native library cannot be loaded,
                        // the exception propagates out of the constructor and CreateHelpViewer.
                        NativeMethods.Html5HelpInitialize(helpFilePath);
                        canShowHelp = true;
                    }
                }
            }

            public void ShowHelp(HelpTopicId topicId)
            {
                if (canShowHelp)
                {
                    // The topic is passed as the decimal enum value; for example, OpcUaServer
                    // gives "26110" and None gives "0".
                    NativeMethods.Html5HelpTopicAsString(((int)topicId).ToString(CultureInfo.InvariantCulture));
                }
            }

            private static string GetBinPath()
            {
                try
                {
                    // The 32-bit registry view is opened explicitly, so a process of either
                    // bitness reads the same install key.
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        var version = Assembly.GetExecutingAssembly().GetName().Version;
                        var subKey = Path.Combine(@"SOFTWARE\Torleren\SCADA Installs", string.Format("{0}.{1}", version.Major, version.Minor));
                        using (var installInfo = key.OpenSubKey(subKey, false))
                        {
                            // A missing install key or BinFolder value gives null, which leaves
                            // help disabled.
                            var binPath = installInfo?.GetValue("BinFolder");
                            return binPath?.ToString();
                        }
                    }
                }
                catch (Exception ex) when ((ex is UnauthorizedAccessException) || (ex is IOException))
                {
                    // Only access and I/O errors are turned into null; any other exception
                    // propagates to the constructor.
                    return null;
                }
            }

            private static class NativeMethods
            {
                /// <summary>
                /// Strings are marshalled as ANSI with ThrowOnUnmappableChar, so a path or topic
                /// containing characters outside the ANSI code page throws instead of being
                /// silently replaced.
                /// </summary>
                [DllImport("techdo32.dll", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "Html5HelpInitialize")]
                public static extern void Html5HelpInitialize(string defaultHtmlFilePath);

                [DllImport("techdo32.dll", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "Html5HelpTopicAsString")]
                public static extern void Html5HelpTopicAsString(string topic);
            }
        }
    }
}
