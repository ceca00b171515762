/*
 * Controls Windows services by name for the configurator. The by-name wrappers create a
 * ServiceController, call the Start, Stop or Restart extensions below, and dispose the controller
 * on every path. Those extensions send a command only when the current state calls for one, then
 * wait for the target state within a timeout. Any exception in the wrappers becomes a false
 * result. Start mode is read and changed through the WMI Win32_Service object, with the service
 * name escaped for a WMI string literal. The helpers keep no shared state.
 */
using System;
using System.Globalization;
using System.Management;
using System.ServiceProcess;
using System.Windows;

namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Windows service helper
    /// </summary>
    public static partial class ServiceHelper
    {
        /// <summary>
        /// Because &amp;&amp; short-circuits, the service is touched only when the user clicks OK;
        /// Cancel or closing the box returns false and leaves the service as it is.
        /// </summary>
        public static bool StopServiceMessageBox(Window owner, string message, string caption, string serviceName, int timeoutMilliseconds)
        {
            return MessageBox.Show(owner, message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK &&
                   StopService(serviceName, timeoutMilliseconds);
        }

        /// <summary>
        /// Same confirmation rule as above; on OK, RestartService also switches the service to
        /// Automatic start before restarting it.
        /// </summary>
        public static bool RestartServiceMessageBox(Window owner, string message, string caption, string serviceName, int timeoutMilliseconds)
        {
            return MessageBox.Show(owner, message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK &&
                   RestartService(serviceName, timeoutMilliseconds);
        }

        /// <summary>
        /// Any failure is caught and reported as false, such as reading Status for a name that is
        /// not installed. False therefore does not tell a stopped service apart from a missing or
        /// inaccessible one.
        /// </summary>
        public static bool IsServiceStarted(string serviceName)
        {
            var ok = false;
            ServiceController serviceController = null;
            try
            {
                serviceController = new ServiceController(serviceName);
                ok = serviceController.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Dispose runs in finally, so the service handle is released even when the
                // constructor or Status throws.
                serviceController?.Dispose();
            }

            return ok;
        }

        /// <summary>
        /// Returns true only if the service reaches Running within the timeout. A wait timeout,
        /// access error or unknown service all come back as false.
        /// </summary>
        public static bool StartService(string serviceName, int timeoutMilliseconds)
        {
            var ok = false;
            ServiceController serviceController = null;
            try
            {
                serviceController = new ServiceController(serviceName);
                // This binds to the Start(int) extension below, not ServiceController.Start(), so
                // a service that is already running is only waited on.
                ok = serviceController.Start(timeoutMilliseconds);
            }
            catch (Exception)
            {
            }
            finally
            {
                serviceController?.Dispose();
            }

            return ok;
        }

        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            var ok = false;
            ServiceController serviceController = null;
            try
            {
                serviceController = new ServiceController(serviceName);
                // This binds to the Stop(int) extension below, which skips the stop command when
                // the service is already stopped or stopping.
                ok = serviceController.Stop(timeoutMilliseconds);
            }
            catch (Exception)
            {
            }
            finally
            {
                serviceController?.Dispose();
            }

            return ok;
        }

        /// <summary>
        /// Returns true only when the start mode read back after the change differs from the one
        /// read before it. Asking for the mode the service already has returns false, and so does
        /// any WMI failure.
        /// </summary>
        public static bool ChangeStartMode(string serviceName, ServiceStartMode startMode)
        {
            ServiceController serviceController = null;
            try
            {
                serviceController = new ServiceController(serviceName);

                // Reading the mode both before and after means the comparison never has to map the
                // enum name onto WMI's own spelling of the mode.
                var originalServiceStartMode = serviceController.GetServiceStartMode();
                serviceController.ChangeStartMode(startMode);
                return originalServiceStartMode != serviceController.GetServiceStartMode();
            }
            catch (Exception)
            {
            }
            finally
            {
                serviceController?.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Restart the service
        /// </summary>
        /// <param name="serviceName">The name of the service</param>
        /// <param name="timeoutMilliseconds">Timeout amount of milliseconds</param>
        public static bool RestartService(string serviceName, int timeoutMilliseconds)
        {
            var ok = false;
            ServiceController serviceController = null;
            try
            {
                serviceController = new ServiceController(serviceName);
                // The mode change happens first. If WMI throws here, the restart is skipped and
                // false is returned. If the mode change succeeds but the restart fails, the new
                // start mode is not reverted.
                serviceController.ChangeStartMode(ServiceStartMode.Automatic);
                ok = serviceController.Restart(timeoutMilliseconds);
            }
            catch (Exception)
            {
            }
            finally
            {
                serviceController?.Dispose();
            }

            return ok;
        }

        /// <summary>
        /// Stop the service
        /// </summary>
        /// <param name="serviceController">ServiceController object</param>
        /// <param name="timeoutMilliseconds">Timeout amount of milliseconds</param>
        /// <returns>True if the service stopped</returns>
        public static bool Stop(this ServiceController serviceController, int timeoutMilliseconds)
        {
            // A null controller yields false rather than an exception, matching the by-name
            // wrappers' boolean style.
            if (serviceController == null)
            {
                return false;
            }

            var status = serviceController.Status;
            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            // Stopped and StopPending get no command, because ServiceController.Stop throws on a
            // service that is already stopped. Running, StartPending, Paused and the other states
            // are sent a stop request.
            switch (status)
            {
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.StopPending:
                    break;

                default:
                    serviceController.Stop();
                    break;
            }

            // WaitForStatus throws System.ServiceProcess.TimeoutException when the timeout passes.
            // The comparison below is reached only after the wait succeeds, and callers that use
            // the extension directly must handle the exception themselves.
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return serviceController.Status == ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// Starts the service
        /// </summary>
        /// <param name="serviceController">ServiceController object</param>
        /// <param name="timeoutMilliseconds">Timeout amount of milliseconds</param>
        /// <returns>True if the service started</returns>
        public static bool Start(this ServiceController serviceController, int timeoutMilliseconds)
        {
            if (serviceController == null)
            {
                return false;
            }

            var status = serviceController.Status;
            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            // Only Stopped triggers a start command; any other state, including StartPending, just
            // waits for Running.
            if (status == ServiceControllerStatus.Stopped)
            {
                serviceController.Start();
            }

            serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
            return serviceController.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Restarts the service
        /// </summary>
        /// <param name="serviceController">ServiceController object</param>
        /// <param name="timeoutMilliseconds">Timeout amount of milliseconds</param>
        /// <returns>True if the service restarted</returns>
        public static bool Restart(this ServiceController serviceController, int timeoutMilliseconds)
        {
            if (serviceController == null)
            {
                return false;
            }

            var restarted = false;
            // TickCount marks when the method began, so stopping and starting share one timeout
            // budget instead of each getting the full amount.
            var startTicks = Environment.TickCount;

            var status = serviceController.Status;
            var initialTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            switch (status)
            {
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.StopPending:
                    break;

                default:
                    serviceController.Stop();
                    break;
            }

            // The stop phase may use the whole budget. If it runs past the budget, the wait throws
            // and the start phase never runs.
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, initialTimeout);

            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                var finishTicks = Environment.TickCount;
                // Example: timeoutMilliseconds 30000 with the stop finishing 12000 ticks after
                // start gives 30000 - 12000 = 18000 ms for the start wait.
                var remainingTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (finishTicks - startTicks));
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, remainingTimeout);

                restarted = serviceController.Status == ServiceControllerStatus.Running;
            }

            return restarted;
        }

        /// <summary>
        /// Change the service start mode
        /// </summary>
        /// <param name="serviceController">ServiceController object</param>
        /// <param name="mode">Start mode</param>
        public static void ChangeStartMode(this ServiceController serviceController, ServiceStartMode mode)
        {
            if (serviceController == null)
            {
                return;
            }

            // The object path embeds the service name inside single quotes. EscapeWmiString keeps
            // a quote or backslash in the name from ending or corrupting that literal.
            using (var service = new ManagementObject(new ManagementPath("Win32_Service.Name='" + EscapeWmiString(serviceController.ServiceName) + "'")))
            {
                var arguments = new object[]
                {
                    mode.ToString()
                };
                // The enum name, for example "Automatic", is passed as the single method argument.
                // The WMI return code is discarded, so ChangeStartMode(string, ServiceStartMode)
                // judges success by re-reading StartMode.
                service.InvokeMethod("ChangeStartMode", arguments);
            }
        }

        public static string GetServiceStartMode(this ServiceController serviceController)
        {
            if (serviceController == null)
            {
                return string.Empty;
            }

            using (var service = new ManagementObject(new ManagementPath("Win32_Service.Name='" + EscapeWmiString(serviceController.ServiceName) + "'")))
            {
                // Returns WMI's raw StartMode string, which uses its own spelling such as "Auto"
                // or "Manual" rather than the ServiceStartMode enum name.
                return (string)service.Properties["StartMode"].Value;
            }
        }

        /// <summary>
        /// Return the service log on user
        /// </summary>
        /// <param name="serviceName">The name of the service</param>
        public static string GetServiceLogOnUser(string serviceName)
        {
            // The query reads only the name and logon account. The first matching service is
            // returned, and no match yields an empty string.
            var querySearch = new SelectQuery(string.Format(CultureInfo.InvariantCulture, "select name, startname from Win32_Service where name = '{0}'", EscapeWmiString(serviceName)));
            using (var searcher = new ManagementObjectSearcher(querySearch))
            {
                foreach (var mgmtObject in searcher.Get())
                {
                    return (string)((ManagementObject)mgmtObject)["startname"];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check the service log on user matches the expected username
        /// </summary>
        /// <param name="serviceName">The name of the service</param>
        /// <param name="expectedUser">The expected user</param>
        public static bool IsValidLogOnUser(string serviceName, string expectedUser)
        {
            var activeUsername = GetServiceLogOnUser(serviceName);
            // The comparison is ordinal, so it is case sensitive: "localsystem" does not match
            // "LocalSystem", and an empty expected user matches a service that is not found.
            return string.Equals(expectedUser, activeUsername, StringComparison.Ordinal);
        }

        private static string EscapeWmiString(string value)
        {
            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslash added before each quote. Example: a'b\c becomes a\'b\\c. A null value
            // stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
