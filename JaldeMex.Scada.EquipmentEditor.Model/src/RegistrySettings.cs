/*
 * Reads two settings from a registry key under HKEY_LOCAL_MACHINE, whose path comes from a native
 * call. Any exception is logged as a warning and the built-in fallback is used instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NLog;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public static class RegistrySettings
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reads OEMIncludeProjects value from the registry.
        /// </summary>
        /// <returns>Non-empty list of OEM projects. Always contains element "Include" because our project should be always included</returns>
        public static List<string> GetSystemProjectsArray()
        {
            string oemProjects;
            try
            {
                // A capacity of 260 characters is passed as the buffer size.
                var ctPathBuffer = new StringBuilder(260);
                NativeMethods.GetRootRegistryKeyPath(ctPathBuffer, ctPathBuffer.Capacity);
                string ctPathKey = string.Format("HKEY_LOCAL_MACHINE\\{0}", ctPathBuffer.ToString());

                // Registry.GetValue returns the given default when the value is absent and null
                // when the key itself is missing. The empty check below covers both.
                oemProjects = (string)Registry.GetValue(ctPathKey, "OEMIncludeProjects", string.Empty);
            }
            catch (Exception e)
            {
                log.Warn(e, "Can't get OEMIncludeProjects list from registry");
                oemProjects = string.Empty;
            }
            var stringCollection = new string[0];
            if (!string.IsNullOrEmpty(oemProjects))
            {
                // Each comma-separated entry is cut at its first '[' unless that is its first
                // character, so "ProjA[x],ProjB" gives ProjA and ProjB. Entries are not trimmed.
                stringCollection = oemProjects.Split(',');
                for (int i = 0; i < stringCollection.Length; i++)
                {
                    int bracketIndex = stringCollection[i].IndexOf('[');
                    if (bracketIndex > 0)
                        stringCollection[i] = stringCollection[i].Remove(bracketIndex);
                }
            }

            var oemProjectsList = stringCollection.ToList();

            // This check is case-sensitive, so an entry spelled differently from "Include" does
            // not prevent "Include" being added.
            if (!oemProjectsList.Contains("Include"))
                oemProjectsList.Add("Include");

            return oemProjectsList;
        }
        /// <summary>
        /// Read WebBasedHelpURL from the registry
        /// </summary>
        /// <returns>Web Help URL</returns>
        public static string GetWebHelpUrl()
        {
            string webHelpUrl;
            try
            {
                var ctPathBuffer = new StringBuilder(260);
                NativeMethods.GetRootRegistryKeyPath(ctPathBuffer, ctPathBuffer.Capacity);
                string ctPathKey = string.Format("HKEY_LOCAL_MACHINE\\{0}", ctPathBuffer.ToString());

                // The second argument is the value used when the registry value is absent.
                webHelpUrl = (string)Registry.GetValue(ctPathKey, "WebBasedHelpURL", "https://help.example/scada/web-help/");
            }
            catch (Exception e)
            {
                log.Warn(e, "Can't get Web Help Url from registry");
                webHelpUrl = "https://help.example/scada/web-help/";
            }

            return webHelpUrl;
        }

    }
}
