/*
 * Bridges native host code and managed platform services. Thin static wrappers pass user-instance
 * and transaction queries to short-named members of this class. The data-access entry points
 * resolve short handles through the DataManager singleton, convert managed error codes with
 * MapDataErrorsFromManagedToUnmanaged, and turn any exception into code 256. Other members read
 * counter switches from environment parameters, shut down logging and task subsystems, report
 * process statistics, and build the scheduling persistence path. StateCommandPostFunc completes a
 * task whose GCHandle crossed native code as a raw pointer, then frees that handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Torleren.PelnoVik.RuntimeConfiguration;
using Torleren.Platform.Data;
using Torleren.Platform.Instrumentation;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.PSI.Server;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Performance;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Performance;

internal partial class Module1
{
    /// <summary>
    /// Has no managed body and runs as unmanaged code; DataSQLReleaseString relies on it to free
    /// string buffers that native code handed over by pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void NativeDelete(void* p0);

    /// <summary>
    /// Every wrapper from here through FreeManagedInstance passes its arguments straight on and
    /// returns the result unchanged; the user instance travels as an opaque void pointer that these
    /// wrappers never dereference.
    /// </summary>
    internal unsafe static void* GetTorlerenUserType()
    {
        return ru();
    }

    internal unsafe static short GetUserHandle(void* userInstance)
    {
        return rv(userInstance);
    }

    internal unsafe static sbyte* GetUserInstanceName(void* userInstance)
    {
        return rw(userInstance);
    }

    internal unsafe static int GetUserLocaleId(void* userInstance)
    {
        return rx(userInstance);
    }

    internal unsafe static byte GetUserIsClient(void* userInstance)
    {
        return ry(userInstance);
    }

    internal unsafe static byte IsWinUser(void* userInstance)
    {
        return rz(userInstance);
    }

    internal unsafe static USERINFO_VAR* GetUserInfoVar(void* userInstance)
    {
        return sa(userInstance);
    }

    internal unsafe static void* AddNewTorlerenUserInstance(short hTran, short hClient, short hUser, sbyte* userName, int localeId, byte isClient)
    {
        return sb(hTran, hClient, hUser, userName, localeId, isClient);
    }

    internal unsafe static void* AddNewWindowsUserInstance(short hTran, short hClient, short hUser, sbyte* userName, USERINFO_VAR* winUserInfo, int localeId, byte isClient)
    {
        return sc(hTran, hClient, hUser, userName, winUserInfo, localeId, isClient);
    }

    internal unsafe static void* FindUserInstFromClient(short hTran, short hClient)
    {
        return sd(hTran, hClient);
    }

    internal unsafe static short FindClientFromUserInst(short hTran, void* userInstance)
    {
        return se(hTran, userInstance);
    }

    internal unsafe static short FindClientFromUserInstIgnoreIsClient(short hTran, void* userInstance)
    {
        return sf(hTran, userInstance);
    }

    internal unsafe static void AddUserInstToTran(short hTran, short hClient, void* userInstance)
    {
        sg(hTran, hClient, userInstance);
    }

    internal unsafe static void RemoveUserInstFromTran(short hTran, short hClient, void* userInstance)
    {
        sh(hTran, hClient, userInstance);
    }

    internal static short GetClientFromIndex(short hTran, uint index)
    {
        return sj(hTran, index);
    }

    /// <summary>
    /// The caller owns the pUserInfo buffer and states its capacity in length; the byte result is
    /// passed back exactly as received.
    /// </summary>
    internal unsafe static byte GetWindowsUserInfo(void* userInstance, byte* pUserInfo, int length)
    {
        return sk(userInstance, pUserInfo, length);
    }

    /// <summary>
    /// loginId and userName are caller-supplied output locations, with length giving the capacity
    /// of the userName buffer.
    /// </summary>
    internal unsafe static byte GetTorlerenUserInfo(void* userInstance, uint* loginId, sbyte* userName, int length)
    {
        return sl(userInstance, loginId, userName, length);
    }

    internal unsafe static void FreeManagedInstance(void* userInstance)
    {
        sm(userInstance);
    }

    /// <summary>
    /// gd uses -1 as its "no table" sentinel; resetting it after TblDestroy makes a second call a
    /// no-op instead of destroying the same table twice.
    /// </summary>
    internal static void TblPerfCounterDestroy()
    {
        if (gd >= 0)
        {
            TblDestroy(gd);
            gd = -1;
        }
    }

    internal static void RegisterPerformanceCounters()
    {
        // Clearing first lets registration run more than once without duplicating entries;
        // counters are then appended category by category: PSI client, PSI server, task framework,
        // then transport.
        GlobalVariables._perfCounters.Clear();
        GlobalVariables._perfCounters.AddRange(CounterCategoryBase<ClientCounters>.Instance.GetAllCounters());
        GlobalVariables._perfCounters.AddRange(CounterCategoryBase<ServerCounters>.Instance.GetAllCounters());
        GlobalVariables._perfCounters.AddRange(BaseCounters<TaskManagerCounters>.GetAllCounters());
        GlobalVariables._perfCounters.AddRange(BaseCounters<TaskQueueCounters>.GetAllCounters());
        GlobalVariables._perfCounters.AddRange(BaseCounters<TaskThreadCounters>.GetAllCounters());
        GlobalVariables._perfCounters.AddRange(BaseCounters<SessionTransportCounters>.GetAllCounters());
        GlobalVariables._perfCounters.AddRange(BaseCounters<TransportHostCounters>.GetAllCounters());
    }

    /// <summary>
    /// Several managed codes share one native code (2, 6, 7 and 8 all give 274), so the native side
    /// cannot always tell them apart. Any code not listed, including negatives, falls to 256, the
    /// same value code 1 and the callers' exception paths produce.
    /// </summary>
    internal static int MapDataErrorsFromManagedToUnmanaged(int errorCode)
    {
        switch (errorCode)
        {
            case 0: 
                return 0;
            case 1: 
                return 256;
            case 2: 
                return 274;
            case 3: 
                return 272;
            case 4: 
                return 307;
            case 5: 
                return 278;
            case 6: 
                return 274;
            case 7: 
                return 274;
            case 8: 
                return 274;
            case 9: 
                return 278;
            case 10: 
                return 299;
            case 11: 
                return 307;
            case 12: 
                return 307;
            case 13: 
                return 271;
            case 14: 
                return 294;
            case 15: 
                return 271;
            case 16: 
                return 294;
            case 17: 
                return 266;
            case 18: 
                return 307;
            case 19: 
                return 266;
            case 20: 
                return 457;
            default: 
                return 256;
        }
    }

    /// <summary>
    /// Returns null without logging when no DataManager exists, but logs InvalidConnectionHandle
    /// when the manager exists and knows no connection for the handle; the short handle widens to
    /// int, so the checked block cannot overflow here.
    /// </summary>
    internal static DataConnectionProxy GetConnectionProxyFromCHandle(short hCHandle)
    {
        DataManager dataManager = DataManager.Instance();
        if (dataManager == null)
        {
            return null;
        }
        checked
        {
            DataConnectionProxy connectionProxy = dataManager.GetConnectionProxy((int)hCHandle);
            if (connectionProxy == null)
            {
                string empty = string.Empty;
                DataManager.SetAndLogError("GetConnectionFromHandle", empty, hCHandle, empty, DataManagerErrors.InvalidConnectionHandle);
            }
            return connectionProxy;
        }
    }

    /// <summary>
    /// A CS handle may name either a connection or a statement. A connection lookup is tried first;
    /// failing that, the handle is treated as a statement and its ConnectionProxyHandle gives the
    /// owning connection. An error is logged only when both routes fail.
    /// </summary>
    internal static DataConnectionProxy GetConnectionProxyFromCSHandle(short hCSHandle)
    {
        DataManager dataManager = DataManager.Instance();
        if (dataManager == null)
        {
            return null;
        }
        checked
        {
            DataConnectionProxy connectionProxy = dataManager.GetConnectionProxy((int)hCSHandle);
            if (connectionProxy == null)
            {
                DataStatementProxy statementProxy = dataManager.GetStatementProxy((int)hCSHandle);
                if (statementProxy != null)
                {
                    connectionProxy = dataManager.GetConnectionProxy(statementProxy.ConnectionProxyHandle);
                }
                if (connectionProxy == null)
                {
                    string empty = string.Empty;
                    DataManager.SetAndLogError("GetConnectionFromHandle", empty, hCSHandle, empty, DataManagerErrors.InvalidConnectionHandle);
                }
            }
            return connectionProxy;
        }
    }

    /// <summary>
    /// A connection handle resolves to that connection's DefaultRecordsetProxy; only when no
    /// connection matches is the handle looked up as a recordset. A failure is logged with
    /// InvalidConnectionHandle and the name GetRecordsetFromHandle.
    /// </summary>
    internal static DataRecordsetProxy GetRecordsetProxyFromCRHandle(short hCRHandle)
    {
        DataManager dataManager = DataManager.Instance();
        if (dataManager == null)
        {
            return null;
        }
        checked
        {
            DataConnectionProxy connectionProxy;
            DataRecordsetProxy recordsetProxy = (((connectionProxy = dataManager.GetConnectionProxy((int)hCRHandle)) != null) ? connectionProxy.DefaultRecordsetProxy : dataManager.GetRecordsetProxy((int)hCRHandle));
            if (recordsetProxy == null)
            {
                string empty = string.Empty;
                DataManager.SetAndLogError("GetRecordsetFromHandle", empty, hCRHandle, empty, DataManagerErrors.InvalidConnectionHandle);
            }
            return recordsetProxy;
        }
    }

    /// <summary>
    /// A null pointer is skipped and still reports success (0); an exception thrown while freeing
    /// is swallowed and reported as 256 without logging.
    /// </summary>
    internal unsafe static short DataSQLReleaseString(void* pString)
    {
        try
        {
            if (pString != null)
            {
                NativeDelete(pString);
            }
            return 0;
        }
        catch (Exception)
        {
            return 256;
        }
    }

    /// <summary>
    /// result starts at 256, so a missing DataManager and a thrown exception give the same code;
    /// only the exception path logs, with handle -1. Mapped codes never exceed 457, so the short
    /// cast keeps them intact.
    /// </summary>
    internal unsafe static short DataSQLSetINIParameterAsInt(sbyte* sGroupName, sbyte* sParamName, int nValue)
    {
        int result = 256;
        try
        {
            DataManager dataManager = DataManager.Instance();
            if (dataManager == null)
            {
                return 256;
            }
            result = dataManager.SetIniParameterAsInt(PtrToManagedString(sGroupName), PtrToManagedString(sParamName), nValue);
            result = MapDataErrorsFromManagedToUnmanaged(result);
        }
        catch (Exception innerException)
        {
            result = 256;
            DataManager.SetAndLogError("DataSQLSetINIParameterAsInt", innerException.Message, -1, "Managed exception", DataManagerErrors.UnknownError);
        }
        return (short)result;
    }

    /// <summary>
    /// Same flow as DataSQLSetINIParameterAsInt, except the value is also converted from an ANSI
    /// pointer before it is passed to the manager.
    /// </summary>
    internal unsafe static short DataSQLSetINIParameterAsString(sbyte* sGroupName, sbyte* sParamName, sbyte* sValue)
    {
        int result = 256;
        try
        {
            DataManager dataManager = DataManager.Instance();
            if (dataManager == null)
            {
                return 256;
            }
            result = dataManager.SetIniParameterAsString(PtrToManagedString(sGroupName), PtrToManagedString(sParamName), PtrToManagedString(sValue));
            result = MapDataErrorsFromManagedToUnmanaged(result);
        }
        catch (Exception innerException)
        {
            result = 256;
            DataManager.SetAndLogError("DataSQLSetINIParameterAsString", innerException.Message, -1, "Managed exception", DataManagerErrors.UnknownError);
        }
        return (short)result;
    }

    /// <summary>
    /// Marshal.PtrToStringAnsi reads up to the first null byte in the system ANSI code page and
    /// returns null for a null pointer.
    /// </summary>
    internal unsafe static string PtrToManagedString(sbyte* unMan)
    {
        return Marshal.PtrToStringAnsi((IntPtr)unMan);
    }

    /// <summary>
    /// Keeps the result within maxLength by replacing its last kept character with "+": "abcdef"
    /// with maxLength 4 gives "abc+". A null string comes back null, and a string longer than a
    /// zero or negative maxLength becomes empty; maxLength - 1 runs only when maxLength &gt; 0, so
    /// the checked subtraction cannot overflow.
    /// </summary>
    internal static string TruncateWithEllipsis(string str, int maxLength)
    {
        checked
        {
            if (str != null)
            {
                if (str.Length > maxLength)
                {
                    return ((maxLength > 0) ? (str.Substring(0, maxLength - 1) + "+") : string.Empty);
                }
                return str;
            }
            return str;
        }
    }

    internal static string FormatSessionLine(SessionDiagnosticRecord session, short line)
    {
        checked
        {
            switch (line)
            {
                case 0: 
                    return string.Empty;
                case 1: 
                    {
                        return string.Format("Session Type:  {0, -20} Remote Address:  {1, -20}", session.IsServer ? "Server" : "Client", session.Remote);
                    }
                case 2: 
                    {
                        MessageVersion messageVersion = session.MessageVersion;
                        return string.Format("Session Mode:  {0, -20} Message Version: {1, -20}", session.Type, messageVersion);
                    }
                case 3: 
                    return string.Format("Session State: {0, -20} Security Info:   {1, -20}", session.State, session.SecurityDescription);
                default: 
                    return null;
            }
        }
    }

    /// <summary>
    /// Only arguments shaped like "/env:Key=Value" count, and the prefix match ignores case.
    /// Surrounding spaces on the whole argument and on each side are trimmed, and double quotes are
    /// stripped from the value: ` /ENV:Mode = "fast" ` gives Mode -&gt; fast. An argument with no
    /// '=', more than one '=' (as in "/env:a=b=c"), or a blank side is skipped. A null or empty
    /// array returns an empty dictionary.
    /// </summary>
    internal static IDictionary<string, string> ParseEnvArguments(string[] args)
    {
        IDictionary<string, string> dictionary = new Dictionary<string, string>();
        if (args != null)
        {
            checked
            {
                if (args.Length > 0)
                {
                    int lastIndex = args.Length - 1;
                    int index = 0;
                    while (true)
                    {
                        if (index > lastIndex)
                        {
                            return dictionary;
                        }
                        string argument = args[index].Trim();
                        if (argument.StartsWith("/env:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            argument = argument.Remove(0, 5);
                            string[] parts = argument.Split('=');
                            if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0].Trim()) && !string.IsNullOrEmpty(parts[1].Trim()))
                            {
                                // The key is checked and stored trimmed, so a repeated key is
                                // written through the indexer; the indexer overwrites and never
                                // throws. For repeated keys, the last argument wins.
                                if (!dictionary.ContainsKey(parts[0].Trim()))
                                {
                                    dictionary.Add(parts[0].Trim(), parts[1].Trim().Trim('"'));
                                }
                                else
                                {
                                    dictionary[parts[0].Trim()] = parts[1].Trim().Trim('"');
                                }
                            }
                        }
                        index++;
                    }
                }
            }
        }
        return dictionary;
    }

    internal static void PlatformLoggingShutdown()
    {
        Torleren.Platform.Logging.Logger.Stop();
    }

    /// <summary>
    /// Disposes the default task manager, the delayed-enqueue manager and the blocking task manager
    /// in that order, skipping any whose Default is null.
    /// </summary>
    internal static void PlatformTaskSystemShutdown()
    {
        TaskManager taskManager = TaskManager.Default;
        if (taskManager != null)
        {
            ((IDisposable)taskManager).Dispose();
        }
        DelayedEnqueueManager delayedEnqueueManager = DelayedEnqueueManager.Default;
        if (delayedEnqueueManager != null)
        {
            ((IDisposable)delayedEnqueueManager).Dispose();
        }
        BlockingTaskManager blockingTaskManager = BlockingTaskManager.Default;
        if (blockingTaskManager != null)
        {
            ((IDisposable)blockingTaskManager).Dispose();
        }
    }

    internal static void ApplyPerformanceCounterSettings()
    {
        // The default of -1 means "not configured" and leaves the category's Enabled flag
        // unchanged; 0 disables and any positive value enables. For example, EnablePSICounters=0
        // turns off both PSI client and server counters.
        int psiCounters = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "EnablePSICounters", -1);
        if (psiCounters >= 0)
        {
            CounterCategoryBase<ClientCounters>.Enabled = (psiCounters > 0);
            CounterCategoryBase<ServerCounters>.Enabled = (psiCounters > 0);
        }
        // One switch drives all three task-framework categories together, so they cannot be
        // enabled separately here.
        int taskFrameworkCounters = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "EnableTaskFrameworkCounters", -1);
        if (taskFrameworkCounters >= 0)
        {
            BaseCounters<TaskManagerCounters>.Enabled = (taskFrameworkCounters > 0);
            BaseCounters<TaskQueueCounters>.Enabled = (taskFrameworkCounters > 0);
            BaseCounters<TaskThreadCounters>.Enabled = (taskFrameworkCounters > 0);
        }
        // The transport switch covers session transport and transport host counters alike.
        int transportCounters = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "EnableTransportCounters", -1);
        if (transportCounters >= 0)
        {
            BaseCounters<SessionTransportCounters>.Enabled = (transportCounters > 0);
            BaseCounters<TransportHostCounters>.Enabled = (transportCounters > 0);
        }
    }

    internal static void ApplyCountersAndSleep(short hTask)
    {
        // Re-applies the Debug counter switches, then pauses the calling thread for 5000 ms
        // through KerSleepEx.
        ApplyPerformanceCounterSettings();
        KerSleepEx(5000u);
    }

    /// <summary>
    /// WorkingSet64 is in bytes; the signed value is reinterpreted as ulong for the native caller.
    /// </summary>
    internal static ulong PlatformHostGetProcessMemoryWorkingSetSize()
    {
        long workingSet = 0L;
        Process currentProcess = Process.GetCurrentProcess();
        if (currentProcess != null)
        {
            workingSet = currentProcess.WorkingSet64;
        }
        return (ulong)workingSet;
    }

    /// <summary>
    /// PrivateMemorySize64 is in bytes and, like the working set, is returned as a reinterpreted
    /// ulong.
    /// </summary>
    internal static ulong PlatformHostGetProcessPrivateMemorySize()
    {
        long privateMemory = 0L;
        Process currentProcess = Process.GetCurrentProcess();
        if (currentProcess != null)
        {
            privateMemory = currentProcess.PrivateMemorySize64;
        }
        return (ulong)privateMemory;
    }

    /// <summary>
    /// HandleCount is the number of operating-system handles the process holds, returned as uint.
    /// </summary>
    internal static uint PlatformHostGetProcessTotalHandleCount()
    {
        int handleCount = 0;
        Process currentProcess = Process.GetCurrentProcess();
        if (currentProcess != null)
        {
            handleCount = currentProcess.HandleCount;
        }
        return (uint)handleCount;
    }

    /// <summary>
    /// Counts the operating-system threads of the process as listed by Process.Threads, not managed
    /// task threads.
    /// </summary>
    internal static uint PlatformHostGetProcessThreadCount()
    {
        int threadCount = 0;
        Process currentProcess = Process.GetCurrentProcess();
        if (currentProcess != null)
        {
            threadCount = currentProcess.Threads.Count;
        }
        return (uint)threadCount;
    }

    /// <summary>
    /// The file name is "&lt;cluster&gt;.&lt;server&gt;.scheduling", and an empty configured path
    /// falls back to the data directory. For example, cluster "c1", server "s2", empty configured
    /// path and data directory "D" give Path.Combine("D", "c1.s2.scheduling"). new string on a null
    /// sbyte pointer yields an empty string, so a null configured path also falls back. A missing
    /// directory, including its parents, is created first, and CreateDirectory throws if that
    /// fails.
    /// </summary>
    internal unsafe static string BuildSchedulingPersistPath(sbyte* configuredPersistFilePath, sbyte* ctDataDir, sbyte* cluster, sbyte* server)
    {
        string dataDirectory = new string(ctDataDir);
        string fileName = new string(cluster) + "." + new string(server) + ".scheduling";
        string directory = new string(configuredPersistFilePath);
        if (directory == "")
        {
            directory = dataDirectory;
        }
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// Same ANSI conversion as PtrToManagedString, so a null pointer yields null.
    /// </summary>
    internal unsafe static string PlatformSchedulingMarshalStringToMan(sbyte* unMan)
    {
        return Marshal.PtrToStringAnsi((IntPtr)unMan);
    }

    internal static byte IsManagementServerConfigured()
    {
        return vq();
    }

    internal unsafe static void StateCommandPostFunc(void* pInst, short result)
    {
        // pInst must come from GCHandle.ToIntPtr on a handle whose target is a
        // BaseManualCompletionTask; any other target makes the cast throw.
        GCHandle handle = GCHandle.FromIntPtr((IntPtr)pInst);
        ((BaseManualCompletionTask)handle.Target).Complete();
        // Freeing the handle after Complete means each pointer can be posted only once; a second
        // call with the same pointer would find a handle that is no longer valid.
        handle.Free();
    }

    internal static void TestingToolsManagedInit()
    {
    }

    internal static void TaskGCPurge(Task<int, TaskCallbackMethod<ITask>> task)
    {
        // The second Collect reclaims objects that became unreachable only after their finalizers
        // ran during WaitForPendingFinalizers.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    internal static void CallbackTaskGCPurge(ITask task)
    {
        // The task must be the Task<int, TaskCallbackMethod<ITask>> created for the purge; any
        // other type throws InvalidCastException.
        Task<int, TaskCallbackMethod<ITask>> purgeTask = (Task<int, TaskCallbackMethod<ITask>>)task;
        // Prop1 is narrowed to short for CodeReady, and Prop2 is then removed from the task's
        // Completed registrations.
        CodeReady((short)purgeTask.Prop1);
        task.Completed.Unregister(purgeTask.Prop2);
    }
}
