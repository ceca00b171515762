/*
 * Reads the deployment server list from DeploymentSettings.xml in the directory given by the
 * CONFIG key of the CTEDIT section of the client manager's INI file. TryApplyActiveServer works on
 * such a collection and returns the same instance, so it can be chained.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using JaldeMex.ConfigBrowseProvider;
using System.Xml.Serialization;
using System.Xml;
using System.Runtime.CompilerServices;

namespace JaldeMex.ValraRio.Services
{
    public static class ActiveServerHelper
    {
        public static ObservableCollection<DeploymentServerViewModel> GetDeploymentServerViewModel(IAsbClientManager asbClientManager)
        {
            ObservableCollection<DeploymentServerViewModel> ret = new ObservableCollection<DeploymentServerViewModel>();
            var pt = Path.Combine(GetConfigDirectory(asbClientManager), "DeploymentSettings.xml");
            try
            {
                var serializer = new XmlSerializer(typeof(ObservableCollection<DeploymentServerViewModel>));
                // FileShare.ReadWrite lets the read succeed while another process holds the file
                // open for writing. The stream is closed when the StreamReader that wraps it is
                // disposed.
                FileStream fs = new FileStream(pt, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (TextReader reader = new StreamReader(fs))
                using (var r = XmlReader.Create(reader, SecureXmlExtensions.GenerateSecureXmlSettings()))
                {
                    ret = serializer.Deserialize(r) as ObservableCollection<DeploymentServerViewModel>;
                }
            }
            catch (XmlException)
            {
            }
            catch (FileNotFoundException)
            {
            }
            // When the file is missing or the XML is malformed, the exception is caught and the
            // empty collection created above is returned.
            return ret;
        }

        /// <summary>
        /// Keeps an existing active flag. The first server is marked only when none is active, and
        /// an empty collection is left unchanged. If several servers are already active, none of
        /// them is cleared.
        /// </summary>
        public static ObservableCollection<DeploymentServerViewModel> TryApplyActiveServer(this ObservableCollection<DeploymentServerViewModel> deploymentServers)
        {
            var activeSrv = deploymentServers.FirstOrDefault(srv => srv.IsActive);
            if (activeSrv == null)
            {
                activeSrv = deploymentServers.FirstOrDefault();
                if (activeSrv != null)
                {
                    activeSrv.IsActive = true;
                }
            }
            return deploymentServers;
        }

        public static string GetConfigDirectory(IAsbClientManager asbClientManager)
        {
            return asbClientManager.IniFile.GetString("CTEDIT", "CONFIG", string.Empty);
        }
    }
}
