/*
 * Exposes a flat, pointer-based API through which native code creates, drives and tears down
 * managed transport sessions. Each session proxy or user-info object handed to native code is a
 * GCHandle turned into a pointer. Every entry point turns that pointer back with
 * GCHandle.FromIntPtr and casts the target. PlatformTranOpenClient allocates the handle and
 * PlatformTranCloseClient stops the session and frees it, so a pointer must not be used after
 * close. Entry points that take a pointer, apart from PlatformTranServerGetServer, catch all
 * exceptions, pass them to the registered IExceptionManager and return 0, null or nothing. Strings
 * cross the boundary as ANSI and are copied into caller buffers with C runtime copy routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Authentication;
using Torleren.PelnoVik.PlatformTran;
using Torleren.Authentication.Torleren;
using Torleren.Authentication.Windows;
using Torleren.PelnoVik.PlatformHostBase;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;

#pragma warning disable 1591

internal unsafe partial class Module1
{
    /// <summary>
    /// Binds the C runtime's wide-to-multibyte conversion from msvcrt.dll with the cdecl
    /// convention. SuppressUnmanagedCodeSecurity skips the per-call code-access security stack
    /// walk, as on the other imports here.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int wcstombs_s(uint* converted, sbyte* destination, uint destinationSize, char* source, uint count);

    /// <summary>
    /// C runtime string copy that takes the destination size.
    /// PlatformTranGetUserNameFromUserInstance uses it to write user names into the caller's
    /// buffer.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int strcpy_s(sbyte* destination, uint destinationSize, sbyte* source);

    /// <summary>
    /// C runtime bounded copy that takes both the destination size and a count. The location and
    /// security-description exports use it to fill caller buffers.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int strncpy_s(sbyte* destination, uint destinationSize, sbyte* source, uint count);

    /// <summary>
    /// C runtime conversion of a null-terminated ANSI string to an int, imported with the same
    /// convention and attributes as the other msvcrt bindings.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int atoi(sbyte* text);

    /// <summary>
    /// Helper method to find a certificate by thumbprint.
    /// </summary>
    /// <returns>The X509Certificate2 with the provided thumbprint or null.</returns>
    internal static System.Security.Cryptography.X509Certificates.X509Certificate2 FindCertificate(string sslThumbprint)
    {
        // Searches the machine's personal store first and then the root store. FirstOrDefault
        // therefore prefers a match from the personal store. Both searches run before Concat is
        // evaluated, because _FindCertificateBase builds a list rather than yielding lazily.
        var certificate = _FindCertificateBase(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, sslThumbprint)
            .Concat(_FindCertificateBase(System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, sslThumbprint))
            .FirstOrDefault();

        // A missing certificate is not an exception here. It is reported through the alerter and
        // the log, and the caller still receives null.
        if (certificate == null)
        {
            IDiagnosticService diag = TransportServiceLocator.Default.GetService<IDiagnosticService>();
            Alert alert = new Alert();
            alert.Title = "Certificate not found";
            alert.Level = AlertLevel.Error;
            alert.Description = "Failed to find certificate for thumbprint: " + sslThumbprint;
            alert.Source = "Transport";
            diag.Alerter.RaiseAlert(alert);
            // Writes the same title, description and source as the alert with Error severity, so
            // the failure shows in the log even if no one is watching alerts.
            diag.Logger.Write(alert.Title, (object)alert.Description, 0, System.Diagnostics.TraceEventType.Error, alert.Source, new object[0]);
        }

        return certificate;
    }

    internal static IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> _FindCertificateBase(System.Security.Cryptography.X509Certificates.StoreName storeName, System.Security.Cryptography.X509Certificates.StoreLocation storeLocation, string thumbprint)
    {

        // A null or empty thumbprint yields an empty sequence without opening any store, so
        // FindCertificate then raises its not-found alert.
        if (string.IsNullOrEmpty(thumbprint)) return Enumerable.Empty<System.Security.Cryptography.X509Certificates.X509Certificate2>();

        // The store is disposed when the using block ends. The returned list already holds the
        // matching certificates, so it remains usable after disposal.
        using (var store = new System.Security.Cryptography.X509Certificates.X509Store(storeName, storeLocation))
        {

            // OpenExistingOnly makes Open throw instead of creating the store when it does not
            // exist. That exception propagates to FindCertificate's caller.
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
            var list = store.Certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>().ToList();
            var matchingPrivKeyCerts = new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

            foreach (var cert in list)
            {
                // A certificate qualifies only if it has a private key and its thumbprint matches
                // case-insensitively. For example "ab12…" matches "AB12…", but a public-only
                // certificate with the same thumbprint is skipped.
                if (cert.HasPrivateKey && String.Compare(thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    matchingPrivKeyCerts.Add(cert);
                }
            }

            // The list holds every matching certificate, possibly more than one, in store
            // enumeration order.
            return matchingPrivKeyCerts;
        }
    }

    /// <summary>
    /// Helper method to retrieve a setting under HKLM having a boolean flag.
    /// </summary>
    /// <param name="subKeyName">Subkey name and path under HKLM.</param>
    /// <param name="valueName">Setting name to be retrieved.</param>
    internal static bool GetRegistrySettingStatus(string subKeyName, string valueName, bool defaultValue)
    {
        // Maps the bool default to 1 or 0, then treats any nonzero stored value as true. A DWORD
        // of 2 returns true, and a missing value returns defaultValue.
        int val = GetRegistrySettingValue<int>(subKeyName, valueName, defaultValue ? 1 : 0);
        return val != 0;
    }

    /// <summary>
    /// Helper method to retrieve a setting under HKLM
    /// </summary>
    /// <typeparam name="T">Type of value to be retrieved</typeparam>
    /// <param name="subKeyName">Subkey name and path under HKLM.</param>
    /// <param name="valueName">Setting name to be retrieved.</param>
    /// <param name="defaultValue">Default value returned if the setting is not found.</param>
    internal static T GetRegistrySettingValue<T>(string subKeyName, string valueName, T defaultValue)
    {
        Microsoft.Win32.RegistryKey baseKey = null;
        Microsoft.Win32.RegistryKey subKey = null;
        try
        {                
            // Opens HKLM through the 32-bit registry view, so on a 64-bit OS reads go to the
            // 32-bit redirected part of the hive.
            baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            subKey = baseKey.OpenSubKey(subKeyName);
            // A missing subkey and a missing value both end up as null here, and null selects
            // defaultValue.
            object value = subKey != null ? subKey.GetValue(valueName) : null;
            // The stored object is cast directly to T. A REG_DWORD unboxes to int, but a value
            // whose registry type does not match T throws InvalidCastException to the caller,
            // after the finally block closes the keys.
            return value != null ? (T)value : defaultValue;
            
        }
        finally
        {
            // Both keys are closed on every path, including when the cast throws. The null checks
            // cover a failed OpenBaseKey and a missing subkey.
            if(subKey != null)
                subKey.Close();
            if(baseKey != null)
                baseKey.Close();
        }
    }

    /// <summary>
    /// Creates a client session and returns a GCHandle pointer to its PlatformSessionProxyClient,
    /// or null on any failure. sessionType selects the session class: 1 NullSession, 2 SessionHost,
    /// 3 RedundantSessionHost, 4 NamedPipeSession. PlatformTranSessionType maps sessions back to
    /// the same numbers.
    /// </summary>
    internal static void* PlatformTranOpenClient(sbyte* name, short sessionType, byte useRegisteredProxyQueue)
    {
        string queueName = null;
        ISession session = null;
        ITaskQueue sessionQueue = null;
        IDiagnosticService diag = null;
        ITaskQueue proxyQueue = null;
        PlatformSessionProxyClient result = null;
        Exception ex = null;


        try
        {

            // name must be a null-terminated ANSI string. The resulting text names the session's
            // task queue and is passed to the session constructor.
            queueName = Marshal.PtrToStringAnsi((IntPtr)name);


            // The session always gets its own queue from the client session task manager. Only the
            // proxy queue may be shared.
            sessionQueue = TransportServiceLocator.Default.ClientSessionTaskManager.CreateQueue(queueName);

            // Use the shared session proxy queue
            if (useRegisteredProxyQueue != 0)
            {
                // With the flag nonzero, every client opened this way shares the one registered
                // proxy queue. With zero, each client gets its own queue named by its queue name
                // plus "_proxy", for example "Orders" gives "Orders_proxy".
                proxyQueue = TransportServiceLocator.Default.ClientProxyTaskQueue;
            }
            else
            {
                // Create the session proxy queue
                proxyQueue = TransportServiceLocator.Default.ClientSessionTaskManager.CreateQueue(queueName + "_proxy");
            }
            
            diag = TransportServiceLocator.Default.GetService<IDiagnosticService>();

            // Each case builds a different session class with the same queue name and session
            // queue. All cases except the redundant host also get message version 1 and the
            // diagnostic service.
            switch (sessionType)
            {
            // Type 1 passes false as the second NullSession argument, alongside the queue, version
            // and diagnostics.
            case 1:
                {
                    MessageVersion ver = MessageVersion.Version1;
                    session = new NullSession(queueName, false, sessionQueue, ver, diag);
                }
                break;
            case 2:
                {
                    //
                    // Secure pipe transport
                    //
                    MessageVersion ver = MessageVersion.Version1;
                    session = new SessionHost(queueName, sessionQueue, ver, diag);
                }
                break;
            // The redundant host receives only a name and queue. Its member SessionHost instances
            // are added later by PlatformTranClientAddNamedPipeSession.
            case 3:
                {
                    //
                    // For redundant host or client connection
                    //
                    session = new RedundantSessionHost(queueName, sessionQueue);
                }
                break;
            case 4:
                {
                    //
                    // Named pipe transport
                    //
                    MessageVersion ver = MessageVersion.Version1;
                    session = new NamedPipeSession(queueName, sessionQueue, ver, diag);
                        
                }
                break;
            // Any other value, for example 0 or 5, throws, which ends in the exception handler
            // below and a null return.
            default:
                throw new System.InvalidOperationException("Unsupported session type: " + sessionType);
            }

            // The proxy pairs the session with the chosen proxy queue. It is the object native
            // code addresses through the returned pointer.
            result = new PlatformSessionProxyClient(session, proxyQueue);

            // Allocate a GCHandle and return an IntPtr for native code to use.
            GCHandle gch = GCHandle.Alloc(result);
            // GCHandle.Alloc makes a normal handle that keeps the proxy alive until
            // PlatformTranCloseClient frees it. The pointer value is an opaque handle, not the
            // object's address.
            IntPtr _result = GCHandle.ToIntPtr(gch);

            return (void*)_result;
        }
        catch (Exception ex1)
        {
            ex = ex1;
        }

        // Reached only when the try block threw. The exception is handed to the exception manager
        // and native code sees null.
        TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        return null;
    }

    /// <summary>
    /// Stops an enabled session synchronously, then frees the handle from PlatformTranOpenClient.
    /// Afterwards the pointer no longer resolves to the proxy.
    /// </summary>
    internal static void PlatformTranCloseClient(void* sessionInst)
    {
        try
        {
            PlatformSessionProxyClient proxy = null;

            IntPtr _sessionInst = (IntPtr)sessionInst;
            // GCHandle.FromIntPtr throws for a zero pointer, so a null sessionInst goes to the
            // exception handler.
            GCHandle sessionHandle = GCHandle.FromIntPtr(_sessionInst);
            object sessionTg = sessionHandle.Target;
            proxy = (PlatformSessionProxyClient)sessionTg;

            // EnqueueAndWait blocks until the stop task has run. A disabled proxy is not stopped,
            // only released.
            if (proxy.Enabled)
                proxy.Session.Stop().EnqueueAndWait();

            // The handle is freed only after the stop has finished, so the proxy stays reachable
            // while it shuts down.
            sessionHandle.Free();
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    internal static void PlatformTranEnableClient(void* sessionInst)
    {
        PlatformSessionProxyClient proxy = null;

        try
        {
            IntPtr _sessionInst = (IntPtr)sessionInst;
            GCHandle sessionHandle = GCHandle.FromIntPtr(_sessionInst);
            proxy = (PlatformSessionProxyClient)sessionHandle.Target;

            // Only flips the proxy's Enabled flag. PlatformTranCloseClient reads the same flag to
            // decide whether to stop the session.
            proxy.Enabled = true;
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    /// <summary>
    /// Clears the flag set by PlatformTranEnableClient. A client closed while disabled is released
    /// without stopping its session.
    /// </summary>
    internal static void PlatformTranDisableClient(void* sessionInst)
    {
        PlatformSessionProxyClient proxy = null;

        try
        {
            IntPtr _sessionInst = (IntPtr)sessionInst;
            GCHandle sessionHandle = GCHandle.FromIntPtr(_sessionInst);
            proxy = (PlatformSessionProxyClient)sessionHandle.Target;

            proxy.Enabled = false;
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    /// <summary>
    /// Removes everything the proxy calls back into, so native callbacks and authentication
    /// notifications stop reaching this process.
    /// </summary>
    internal static void PlatformTranSessionUnhookEvents(void* sessionInst)
    {
        PlatformSessionProxyClient proxy = null;

        try
        {
            IntPtr _sessionInst = (IntPtr)sessionInst;
            GCHandle sessionHandle = GCHandle.FromIntPtr(_sessionInst);
            proxy = (PlatformSessionProxyClient)sessionHandle.Target;

            // Detaches first, then zeroes all six callback slots, and only then removes the
            // authentication handlers and authenticators.
            proxy.Detach();

            proxy.SetCallbacks(0, 0, 0, 0, 0, 0);

            // Windows and Torleren credentials are unhooked separately, each by unregistering the
            // shared completion handler and then removing its authenticator.
            proxy.UnRegisterAuthenticationCompletedEventHandler<WindowsCredential>(PlatformTranSessionAuthenticationCompletedHandler);
            proxy.RemoveAuthenticator<WindowsCredential>();

            proxy.UnRegisterAuthenticationCompletedEventHandler<TorlerenCredential>(PlatformTranSessionAuthenticationCompletedHandler);
            proxy.RemoveAuthenticator<TorlerenCredential>();
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }


    /// <summary>
    /// Passes the raw blob pointers and the login id to the credential instead of strings. As in
    /// PlatformTranSessionAuthenticateTorlerenUser, the second field starts 513 bytes into the
    /// blob. A null blob returns 0 without authenticating.
    /// </summary>
    internal static byte PlatformTranSessionAuthenticateTorlerenUserHash(void* sessionInst, uint loginId, CredBlob* pCredBlob)
    {
        byte ret = 0;
        PlatformSessionProxyClient proxy = null;
        TorlerenCredential credRequest = null;

        try
        {
            IntPtr _sessionInst = (IntPtr)sessionInst;
            GCHandle sessionHandle = GCHandle.FromIntPtr(_sessionInst);
            proxy = (PlatformSessionProxyClient)sessionHandle.Target;

            // A null blob skips authentication and leaves ret at 0. That is the same value
            // returned for a failed authentication or an exception.
            if (pCredBlob != null)
            {
                // The credential receives pointers into native memory rather than copies, so the
                // blob must stay valid for as long as the credential reads it.
                credRequest = new TorlerenCredential((sbyte*)pCredBlob, (sbyte*)((IntPtr)pCredBlob + 513), loginId);
                ret = proxy.Authenticate<TorlerenCredential>(credRequest) ? (byte)1 : (byte)0;
            }
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return ret;
    }

    /// <summary>
    /// Authenticates with a Torleren credential built from two ANSI strings read out of the blob.
    /// Returns 1 when Authenticate succeeds and 0 for a null blob, a failed authentication or an
    /// exception.
    /// </summary>
    internal static byte PlatformTranSessionAuthenticateTorlerenUser(void* sessionInst, uint loginId, CredBlob* pCredBlob)
    {
        byte ret = 0;
        PlatformSessionProxyClient proxy = null;
        TorlerenCredential credRequest = null;

        try
        {
            IntPtr _sessionInst = (IntPtr)sessionInst;
            GCHandle sessionHandle = GCHandle.FromIntPtr(_sessionInst);
            proxy = (PlatformSessionProxyClient)sessionHandle.Target;

            if (pCredBlob != null)
            {
                // new string(sbyte*) reads each field up to its null terminator. The first field
                // starts at the blob's start and the second 513 bytes in, and both are copied into
                // managed strings before authenticating.
                credRequest = new TorlerenCredential(new string((sbyte*)pCredBlob), new string((sbyte*)((IntPtr)pCredBlob + 513)));
                ret = proxy.Authenticate<TorlerenCredential>(credRequest) ? (byte)1 : (byte)0;
            }
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return ret;
    }

    /// <summary>
    /// Adds a named pipe transport to a client whose session is a SessionHost, or to a new
    /// SessionHost inside a RedundantSessionHost. Any other session type throws into the exception
    /// handler.
    /// </summary>
    internal static void PlatformTranClientAddNamedPipeSession(void* sessionInst, sbyte* serverName, sbyte* secureResourceName, int priority, byte autoReconnect)
    {
        SessionHost sessionHost = null;
        PlatformSessionProxyClient proxy = null;
        IDiagnosticService diag = null;
        RedundantSessionHost redundantHost = null;
        ITaskQueue taskQueue = null;
        ISecureStreamConfigurationFactory configFactory = null;
        string _serverName = null;
        Exception ex = null;
        string _resourceName = null;

        try
        {
            _serverName = Marshal.PtrToStringAnsi((IntPtr)serverName);
            _resourceName = Marshal.PtrToStringAnsi((IntPtr)secureResourceName);

            diag = TransportServiceLocator.Default.GetService<IDiagnosticService>();
            
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);
            Object proxyTg = proxyHandle.Target;
            proxy = (PlatformSessionProxyClient)proxyTg;

            // With a plain SessionHost, the transport is attached directly to the existing
            // session.
            sessionHost = proxy.Session as SessionHost;

            // For a redundant host, each call creates one more member SessionHost, named by the
            // server and sharing the redundant host's task queue, at the given priority.
            if (sessionHost == null)
            {
                redundantHost = proxy.Session as RedundantSessionHost;
                if (redundantHost == null)
                    throw new System.InvalidOperationException("Must add NamedPipe transport to SessionHost or RedundantSessionHost only.");
                taskQueue = redundantHost.TaskQueue;

                //
                // Create a new session host
                //
                MessageVersion ver = MessageVersion.Version1;
                sessionHost = new SessionHost(_serverName, taskQueue, ver, diag);
                redundantHost.AddSession(sessionHost, priority);
            }

            configFactory = TransportServiceLocator.Default.GetService<ISecureStreamConfigurationFactory>();
            // The transport runs on the session host's own task queue. A nonzero autoReconnect
            // byte becomes true, and zero becomes false.
            sessionHost.AddTransport(new NamedPipeTransport(sessionHost.TaskQueue, _serverName, _resourceName, diag, configFactory),autoReconnect!=0?true:false);

        }
        catch (Exception ex1)
        {
            ex = ex1;
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    /// <summary>
    /// Returns 1 only when the proxy reports the named service as connected and the session's
    /// authentication level is not None. Otherwise, and on any exception, it returns 0.
    /// </summary>
    internal static int PlatformIsServiceConnected(void* sessionInst, sbyte* clusterName, sbyte* serverName)
    {
        PlatformSessionProxyClient proxy = null;
        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);
            Object proxyTg = proxyHandle.Target;
            // The as-cast means a handle whose target is not a client proxy returns 0 without
            // raising an exception.
            proxy = proxyTg as PlatformSessionProxyClient;

            if (proxy != null)
            {
                // clusterName and serverName are passed on as raw pointers, not converted to
                // strings here.
                return (proxy.ServiceIsConnected(clusterName, serverName) && proxy.AuthenticationLevel != SessionAuthenticationLevel.None) ? 1 : 0;
            }

        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return 0;
    }

    /// <summary>
    /// Writes the remote host part of the session's address into sBuffer as an ANSI string, without
    /// port or IPv6 zone. The buffer is left empty when no address is available or an error occurs.
    /// </summary>
    internal static void PlatformTranGetLocation(void* sessionInst, sbyte* sBuffer, int bufferSize)
    {
        string address = null;
        int toklen;
        PlatformSessionProxy proxy = null;

        // Clearing the first byte up front means every early exit, including the exception path,
        // leaves the caller with an empty string.
        if (sBuffer != null && bufferSize > 0)
            *sBuffer = (sbyte)0;

        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);
            Object proxyTg = proxyHandle.Target;
            proxy = proxyTg as PlatformSessionProxy;

            if (proxy != null && proxy.RemoteAddress != null)
            {
                address = proxy.RemoteAddress;

                // A leading bracket marks an IPv6 literal. "[fe80::1%4]:5000" is cut at ']' to
                // "fe80::1%4", then at '%' to "fe80::1".
                if (address.StartsWith("["))
                {
                    toklen = address.IndexOf(']');

                    if (toklen != -1)
                    {
                        // Substring(1, toklen - 1) drops the opening bracket and stops just before
                        // ']'. With ']' at index 10, it takes 9 characters starting at index 1.
                        address = address.Substring(1, toklen - 1);
                    }

                    toklen = address.IndexOf('%');

                    if (toklen != -1)
                    {
                        address = address.Substring(0, toklen);
                    }

                }
                else
                {
                    toklen = address.IndexOf(':');

                    if (toklen != -1)
                    {
                        address = address.Substring(0, toklen);
                    }
                }

                // The managed string is converted to an unmanaged ANSI copy for the CRT copy, and
                // that copy is released right after with FreeHGlobal.
                var ptr = Marshal.StringToHGlobalAnsi(address);
                var p = (sbyte*)ptr.ToPointer();
                strncpy_s(sBuffer, (uint)bufferSize, p, uint.MaxValue);
                Marshal.FreeHGlobal((IntPtr) p);
            }
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    /// <summary>
    /// Copies the session's security description into sBuffer and returns 1. It returns 0 for a
    /// null pointer, a target that is not a session proxy, a null session, a null description or an
    /// exception.
    /// </summary>
    internal static byte PlatformTranGetSecurityDescription(void* sessionInst, sbyte* sBuffer, int bufferSize)
    {
        sbyte* str = null;
        string description = null;
        ISession session = null;
        PlatformSessionProxy proxy = null;

        try
        {
            // A null sessionInst is checked before FromIntPtr, so it returns 0 without going
            // through the exception handler.
            proxy = sessionInst != null ? GCHandle.FromIntPtr((IntPtr)sessionInst).Target as PlatformSessionProxy : null;
            session = proxy != null ? proxy.Session : null;
            description = session != null ? session.SecurityDescription : null;
            if (description != null)
            {
                IntPtr ptr = Marshal.StringToHGlobalAnsi(description);
                str = (sbyte*)ptr.ToPointer();
            }
            else
            {
                str = null;
            }

            if (str != null)
            {
                //
                // This will only copy part of the description if the buffer is too small.
                //
                strncpy_s(sBuffer, (uint)bufferSize, str, uint.MaxValue);

                IntPtr freePtr = new IntPtr((void*)str);
                Marshal.FreeHGlobal(freePtr);

                return (byte)1;
            }
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return (byte)0;
    }

    /// <summary>
    /// Reports the security mode of a fresh server configuration when server is nonzero, otherwise
    /// of a client configuration. The enum is returned as its underlying number, and no exception
    /// is caught here.
    /// </summary>
    internal static uint PlatformTranGetSecurityMode(byte server)
    {
        ISecureStreamConfigurationFactory config = TransportServiceLocator.Default.GetService<ISecureStreamConfigurationFactory>();

        ISecureStreamConfiguration cfg;
        if (server != 0)
        {
            cfg = config.CreateServerConfiguration();
            return (uint)cfg.SecurityMode;
        }

        cfg = config.CreateClientConfiguration();
        return (uint)cfg.SecurityMode;
    }
    /// <summary>
    /// Sends a message through the session proxy and returns the send result, or 0. A valid user
    /// handle sends to that user whatever the connection state. Without one, the message goes out
    /// only when the proxy is Ready.
    /// </summary>
    internal static byte PlatformTranSendMessage(short type, void* data, int length, void* sessionInst, void* user)
    {
        PlatformSessionProxy proxy = null;
        IUser userObj = null;

        try 
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);
            // A target that is not a PlatformSessionProxy makes the cast throw. A null target
            // passes the cast and is rejected by the null check below.
            if (!proxyHandle.IsAllocated)
            {
                throw new System.InvalidOperationException("Attempting to send message on invalid session proxy.");
            }

            Object proxyTg = proxyHandle.Target;
            proxy = (PlatformSessionProxy)proxyTg;

            if (proxy == null)
            {
                throw new System.InvalidOperationException("Attempting to send message after session proxy been disposed.");
            }

            // user is a GCHandle pointer, such as those returned by
            // PlatformTranGetAuthenticatedWindowsUser. A null pointer means no user-targeted send.
            if (user != null)
            {
                IntPtr _user = (IntPtr)user;
                GCHandle userHandle = GCHandle.FromIntPtr(_user);
                Object userTg = userHandle.Target;
                userObj = (IUser)userTg;

                // A handle whose target is null falls through to the plain send below instead of
                // failing.
                if (userObj != null)
                    return proxy.SendTranMessage(type,data,length,userObj);
            }

            // In any state other than Ready, the send is skipped and 0 is returned without an
            // exception.
            return proxy.State == ConnectionState.Ready ? proxy.SendTranMessage(type, data, length) : (byte)0;
            
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return (byte)0;

    }

    /// <summary>
    /// Removes the proxy's reference to the user behind a GCHandle pointer. Returns 1 on success
    /// and 0 when the user pointer is null or any step throws.
    /// </summary>
    internal static byte PlatformTranRemoveUserReference(void* sessionInst, void* user)
    {
        PlatformSessionProxy proxy = null;
        IUser userObj = null;

        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            if (!proxyHandle.IsAllocated)
            {
                throw new System.InvalidOperationException("Attempting to remove user reference from an invalid session proxy.");
            }

            Object proxyTg = proxyHandle.Target;
            proxy = (PlatformSessionProxy)proxyTg;

            if (user != null)
            {
                IntPtr _user = (IntPtr)user;
                GCHandle userHandle = GCHandle.FromIntPtr(_user);

                if (!userHandle.IsAllocated)
                {
                    throw new System.InvalidOperationException("Invalid user instance");
                }

                Object userTg = userHandle.Target;
                userObj = (IUser)userTg;

                // Only the proxy's reference is removed. The user's GCHandle itself is not freed
                // here.
                proxy.RemoveUserReference(userObj);

                return (byte)1;
            }
            
            // A null user pointer is reported through the exception manager like other failures
            // rather than ignored.
            throw new System.InvalidOperationException("Invalid user instance");
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return (byte)0;
    }

    /// <summary>
    /// Maps the proxy's session back to the numbers PlatformTranOpenClient accepts. It returns 0
    /// for an unknown session class or an error.
    /// </summary>
    internal static short PlatformTranSessionType(void* sessionInst)
    {
        ISession session = null;
        PlatformSessionProxy proxy = null;

        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);
            
            proxy = (PlatformSessionProxy)proxyHandle.Target;
            session = proxy.Session;

            // The checks run in this order and the first match wins, so a class matching more than
            // one test gets the earliest number.
            if (session is NullSession)
                return 1;

            if (session is NamedPipeSession)
                return 4;

            if (session is SessionHost)
                return 2;

            if (session is RedundantSessionHost)
                return 3;

        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return 0;
    }

    internal static void PlatformTranSessionReset(void* sessionInst)
    {
        ISession session = null;
        PlatformSessionProxy proxy = null;

        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            proxy = (PlatformSessionProxy)proxyHandle.Target;
            session = proxy.Session;

            // Enqueue queues the reset and returns at once, unlike the close path, which waits for
            // the stop. The reset may still be pending when this returns.
            session.Reset().Enqueue();
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

    }

    /// <summary>
    /// Sets the proxy's authentication level from accessLevel. The short is cast to the enum
    /// without a range check, and the method returns 1 once stored.
    /// </summary>
    internal static byte PlatformTranNotifyAccess(short hTran, short accessLevel, void* sessionInst)
    {
        PlatformSessionProxy proxy = null;
        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            proxy = (PlatformSessionProxy)proxyHandle.Target;
            // This level is what PlatformIsServiceConnected compares against None.
            proxy.AuthenticationLevel = (SessionAuthenticationLevel)accessLevel;

            return (byte)1;
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
        return (byte)0;
    }

    internal static byte PlatformIsAuthenticated(void* sessionInst)
    {
        PlatformSessionProxy proxy = null;
        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            proxy = (PlatformSessionProxy)proxyHandle.Target;
            // The result comes from the proxy's own Authenticated check, and 0 is also returned if
            // resolving the handle throws.
            return (byte)(proxy.Authenticated() ? 1 : 0);
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
        return (byte)0;
    }

    /// <summary>
    /// Returns the pointer form of a GCHandle stored 12 bytes into the native server instance.
    /// serverInst must point at a valid instance, since no exception handling is done here.
    /// </summary>
    internal static void* PlatformTranServerGetServer(void* serverInst)
    {
        return (void*)GCHandle.ToIntPtr(*(GCHandle*)((byte*)serverInst + 12));
    }

    internal static void PlatformTranCloseServer(void* sessionInst)
    {
        PlatformSessionProxyServer proxy = null;
        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            proxy = (PlatformSessionProxyServer)proxyHandle.Target;
            // Shuts down the server proxy but leaves its handle allocated.
            proxy.Shutdown();
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    /// <summary>
    /// Returns a new GCHandle pointer to the Windows user info of the server session's
    /// authenticator. It returns null when no authenticator or user info exists, or on error. Each
    /// call allocates another handle.
    /// </summary>
    internal static void* PlatformTranGetAuthenticatedWindowsUser(void* sessionInst)
    {
        PlatformSessionProxyServer proxy = null;
        IAuthenticator<WindowsCredential> authenticator = null;
        IUserInfo<WindowsCredential> user = null;
        void* retinst = null;

        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            proxy = (PlatformSessionProxyServer)proxyHandle.Target;
            authenticator = proxy.GetAuthenticator<WindowsCredential>();

            if (authenticator != null)
            {
                user = authenticator.UserInfo;

                if (user != null)
                {
                    // The handle keeps the user info alive for native code, which later passes it
                    // to GetWindowsUserLoginKey, GetUserNameFromUserInstance or
                    // PlatformTranSendMessage.
                    GCHandle userHandle = GCHandle.Alloc(user);
                    IntPtr _retinst = GCHandle.ToIntPtr(userHandle);
                    retinst = (void*)_retinst;
                }
            }
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
        return retinst;
    }

    /// <summary>
    /// Torleren counterpart of PlatformTranGetAuthenticatedWindowsUser. It follows the same steps
    /// and return rules with the Torleren authenticator.
    /// </summary>
    internal static void* PlatformTranGetAuthenticatedTorlerenUser(void* sessionInst)
    {
        PlatformSessionProxyServer proxy = null;
        IAuthenticator<TorlerenCredential> authenticator = null;
        IUserInfo<TorlerenCredential> user = null;
        void* retinst = null;

        try
        {
            IntPtr scopy = (IntPtr)sessionInst;
            GCHandle proxyHandle = GCHandle.FromIntPtr(scopy);

            proxy = (PlatformSessionProxyServer)proxyHandle.Target;
            authenticator = proxy.GetAuthenticator<TorlerenCredential>();

            if (authenticator != null)
            {
                user = authenticator.UserInfo;

                if (user != null)
                {
                    GCHandle userHandle = GCHandle.Alloc(user);
                    IntPtr _retinst = GCHandle.ToIntPtr(userHandle);
                    retinst = (void*)_retinst;
                }

            }
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
        return retinst;
    }

    /// <summary>
    /// Copies the Windows user's login key bytes into pKey and returns 1. It returns 0 when the
    /// target is not a WindowsUserInfo, the key is null, or the key is longer than length.
    /// </summary>
    internal static byte GetWindowsUserLoginKey(void* userInstance, byte* pKey, int length)
    {
        WindowsUserInfo userInfo = null;

        try
        {
            IntPtr _userInstance = (IntPtr)userInstance;
            GCHandle userHandle = GCHandle.FromIntPtr(_userInstance);
            Object tg = userHandle.Target;
            userInfo = tg as WindowsUserInfo;

            // The key must fit. A 16-byte key copies into a 16- or 32-byte buffer, but not into
            // one of 8 bytes.
            if (userInfo != null
                && userInfo.LoginKeyData != null
                && userInfo.LoginKeyData.Length <= length)
            {
                IntPtr _pKey = (IntPtr)pKey;
                // Exactly the key's length is copied, with no terminator or length written, and
                // any remaining buffer bytes stay untouched.
                Marshal.Copy(userInfo.LoginKeyData, 0, _pKey, userInfo.LoginKeyData.Length);
                return (byte)1;
            }
            
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return (byte)0;
    }

    /// <summary>
    /// Copies the user name of a Windows, Torleren or Aim user-info object into sUserName as ANSI
    /// and returns 1. Any other target type, or an exception, returns 0.
    /// </summary>
    internal static byte GetUserNameFromUserInstance(void* userInstance, sbyte* sUserName, int length)
    {
        WindowsUserInfo winUserInfo = null;
        TorlerenUserInfo torlerenUserInfo = null;
        AimUserInfo aimUserInfo = null;
        sbyte* ptr;
        IntPtr userNamePtr;

        try
        {
            IntPtr _userInstance = (IntPtr)userInstance;
            GCHandle userHandle = GCHandle.FromIntPtr(_userInstance);
            Object tg = userHandle.Target;

            // The three branches differ only in the cast. Each converts the name to unmanaged
            // ANSI, copies it with strcpy_s bounded by length and frees the temporary copy.
            if (tg is WindowsUserInfo)
            {
                winUserInfo = tg as WindowsUserInfo;
                userNamePtr = Marshal.StringToHGlobalAnsi(winUserInfo.UserName);
                ptr = (sbyte*)userNamePtr.ToPointer();
                strcpy_s(sUserName, (uint)length, ptr);
                IntPtr freePtr = new IntPtr((void*)ptr);
                Marshal.FreeHGlobal(freePtr);
                return (byte)1;
            }
            else if (tg is TorlerenUserInfo)
            {
                torlerenUserInfo = tg as TorlerenUserInfo;
                userNamePtr = Marshal.StringToHGlobalAnsi(torlerenUserInfo.UserName);
                ptr = (sbyte*)userNamePtr.ToPointer();
                strcpy_s(sUserName, (uint)length, ptr);
                IntPtr freePtr = new IntPtr((void*)ptr);
                Marshal.FreeHGlobal(freePtr);
                return (byte)1;
            }
            else if (tg is AimUserInfo)
            {
                aimUserInfo = tg as AimUserInfo;
                userNamePtr = Marshal.StringToHGlobalAnsi(aimUserInfo.UserName);
                ptr = (sbyte*)userNamePtr.ToPointer();
                strcpy_s(sUserName, (uint)length, ptr);
                IntPtr freePtr = new IntPtr((void*)ptr);
                Marshal.FreeHGlobal(freePtr);
                return (byte)1;
            }

        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }

        return (byte)0;
    }

    /// <summary>
    /// Forwards to PlatformTranManager. Any exception is passed to the exception manager rather
    /// than back to native code.
    /// </summary>
    internal static void PlatformTranUpdateAllAuthenticators()
    {
        try
        {
            PlatformTranManager.UpdateAllAuthenticators();
        }
        catch (Exception ex)
        {
            TransportServiceLocator.Default.GetService<IExceptionManager>().HandleException(ex);
        }
    }

    internal static string GetDefaultDiagnosticsName()
    {
        System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        // Combines process name and id, so process "host" with id 4120 gives "host.4120", which
        // differs between instances of the same program.
        return string.Format("{0}.{1}", currentProcess.ProcessName, currentProcess.Id);
    }

}
