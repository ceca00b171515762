using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Torleren.Configurator.OpcUaServer
{
    public static partial class ServiceHelper
    {
        /// <summary>
        /// Return the active directory of the service with the specified service name
        /// </summary>
        /// <param name="serviceRegistryKeyRoot">The service registry key root</param>
        /// <param name="serviceName">The name of the service</param>
        public static string GetServiceAssemblyWorkingDirectory(string serviceRegistryKeyRoot, string serviceName)
        {
            // Reads HKLM "{root}\{serviceName}"; a missing key gives an empty result.
            var key = Registry.LocalMachine.OpenSubKey(string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", serviceRegistryKeyRoot, serviceName));
            if (key != null)
            {
                var value = key.GetValue("ImagePath").ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    // Only surrounding quotes are removed. Any other text in ImagePath, such as
                    // command-line arguments, makes File.Exists fail and the result empty.
                    var assemblyPath = value.Replace("\"", string.Empty);
                    if (File.Exists(assemblyPath))
                    {
                        return Path.GetDirectoryName(assemblyPath);
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks whether the given SecureString contains identical characters
        /// </summary>
        /// <param name="secureString1">The first SecureString</param>
        /// <param name="secureString2">The second SecureString</param>
        public static bool IsSamePassword(SecureString secureString1, SecureString secureString2)
        {
            // Two nulls are equal. A null against a non-empty password is unequal.
            if (secureString1 == null && secureString2 == null)
            {
                return true;
            }

            if (secureString1 == null && !string.IsNullOrEmpty(new NetworkCredential(string.Empty, secureString2).Password))
            {
                return false;
            }

            if (secureString2 == null && !string.IsNullOrEmpty(new NetworkCredential(string.Empty, secureString1).Password))
            {
                return false;
            }

            // Ordinal compare of plain-text copies of both passwords.
            return new NetworkCredential(string.Empty, secureString1).Password.Equals(new NetworkCredential(string.Empty, secureString2).Password, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks the provided service is installed and whether or not it's running.
        /// </summary>
        /// <param name="serviceName">The name of the service as installed</param>
        /// <param name="currentStatus">The current status of the parent node</param>
        /// <param name="isInitialized">Whether the parent view model is initialized</param>
        /// <param name="logStatusWarning">Actions to write log status warning</param>
        /// <returns>The result of the check</returns>
        public static StatusEnum CheckServiceStatus(string serviceName, StatusEnum currentStatus, bool isInitialized, Action logStatusWarning)
        {
            // A null or empty service name always gives NotConfigured.
            if (!string.IsNullOrEmpty(serviceName))
            {
                var isRunning = IsServiceStarted(serviceName);
                // Gives Warning when the service is stopped and either the view is not initialized
                // yet or the node was Configured. The warning is logged only then; otherwise a
                // stopped service keeps its current status.
                if (!isRunning && (!isInitialized || (currentStatus == StatusEnum.Configured)))
                {
                    logStatusWarning?.Invoke();
                    return StatusEnum.Warning;
                }

                if (isRunning)
                {
                    return StatusEnum.Configured;
                }

                return currentStatus;
            }

            return StatusEnum.NotConfigured;
        }

        /// <summary>
        /// Starts the provide service and changes it start mode
        /// </summary>
        /// <param name="serviceName">The name of the service</param>
        /// <param name="timeoutMilliseconds">Time out limit</param>
        /// <param name="logChangeStartMode">Actions to log change start mode</param>
        /// <param name="logStartServiceSuccess">Actions to log start service success</param>
        /// <param name="logStartServiceFailed"> Actions to log start service failed</param>
        public static StatusEnum StartService(string serviceName, int timeoutMilliseconds, Action logChangeStartMode, Action logStartServiceSuccess, Action logStartServiceFailed)
        {
            // The start-mode log action runs whatever ChangeStartMode returned, including when the
            // mode was already Automatic.
            ChangeStartMode(serviceName, ServiceStartMode.Automatic);
            logChangeStartMode?.Invoke();

            if (StartService(serviceName, timeoutMilliseconds))
            {
                logStartServiceSuccess?.Invoke();

                return StatusEnum.Configured;
            }

            logStartServiceFailed?.Invoke();

            return StatusEnum.Warning;
        }
    }
}
