/*
 * Connects a handle-based alarm runtime to the managed alarm client adaptor singleton,
 * LegacyAdaptor.Instance. Static methods take short handles, raw pointers and integer codes from
 * native callers, pass them to the adaptor or to other native helpers, and return short status
 * codes or fixed buffers such as StrReg. Many entry points first check the shared flags
 * AlarmDisableFlag and nAlarmSupport, and many report their result through UsrErrTrap before
 * returning it. Users come from per-client instance pointers that hold GCHandle addresses, and the
 * Root helpers read, retarget and free GCHandles stored as 64-bit values in native slots. The
 * event queue methods share EventTask, EventQueue, EventBroadcast and EventFormat: StartEventQueue
 * opens them when EventTask is -1, EventQueueTask drains them, and EventQueueClose closes them and
 * resets each to -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Torleren.Platform.Tasks;

internal partial class Module1 {
	internal unsafe static void DataBrowseCloseSession(int sessionHandle) {
		// The second argument is passed as the constant 1 for every session closed through this
		// wrapper.
		MCDataBrowseClose(sessionHandle, 1);
	}
	internal unsafe static void UserChangeCallback(global::Torleren.Platform.Tasks.ITask sender) {
		// Once SysExiting is nonzero, user-change notifications from the task are ignored, so
		// cbUserChange never runs during shutdown.
		if (SysExiting == 0)
			cbUserChange();
	}

	internal unsafe static global::Torleren.Platform.Tasks.ITask UpdateAlarmClusterConfiguration() {
		// A fresh configuration object is built on each call, so nothing from an earlier update is
		// carried over unless the file supplies it again.
		JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration config = new JaldeMex.Alarm.Client.Model.AlarmModelConfiguration();
		UpdateAlarmClusterConfigurationFromFile(config);
		// The adaptor is told about the cluster change before the model receives the new
		// configuration. The task returned by the model can be null, which is why
		// UpdateAlarmClusterConfigurationAndEnqueue checks it.
		JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.OnClusterChanged();
		return ((JaldeMex.AlmCommon.IConfigurationServices)JaldeMex.Alarm.Client.Model.AlarmModel.Instance).UpdateConfiguration(config);
	}
	internal unsafe static void UpdateAlarmClusterConfigurationAndEnqueue() {
		global::Torleren.Platform.Tasks.ITask task = UpdateAlarmClusterConfiguration();
		if (task != null) {
			// A null task means there is nothing to run, and the update then finishes without
			// queuing anything.
			task.Enqueue();
		}
	}
	internal unsafe static void AlarmGarbageCollectTask(short hTask) {
		// Each run of the task does one collection pass and then sleeps for
		// AlarmGarbageCollectSleep, which sets the interval between passes.
		JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GarbageCollect();
		KerSleepEx((uint)AlarmGarbageCollectSleep);
	}
	internal unsafe static byte FreeView(short hViewHnd) {
		// The view callback is unregistered before the handle is deleted, so no callback is made
		// for a handle that no longer exists. The result is 1 only if DeleteViewHnd reports
		// success.
		JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.UnregisterViewCallBack(hViewHnd);
		return (byte)(JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.DeleteViewHnd(hViewHnd) ? 1 : 0);
	}
	internal unsafe static void AlarmServerPropertyInit() {
		// The server property is initialised only when alarms are enabled, alarm support is
		// present and sync-property handling is not disabled. If any of these fails, the method
		// does nothing.
		if ((((AlarmDisableFlag == 0) && (nAlarmSupport != 0)) && (bDisableSyncProperty == 0)))
			AlarmServerInitializeServerProperty();
	}
	internal unsafe static int AlarmGetServerSyncStatus() {
		return AlarmServerGetSyncStatus();
	}
	internal unsafe static int AlarmGetServerSyncProgress() {
		return AlarmServerGetSyncProgress();
	}
	internal unsafe static byte AlarmLoginUser(short hClient) {
		// A plain login passes null for both extra arguments of AlarmLoginUserEx.
		return AlarmLoginUserEx(hClient, null, null);
	}
	internal unsafe static void AlarmLogoutUser(short hClient) {
		if (((AlarmDisableFlag == 0) && (nAlarmSupport != 0))) {
			// If the client has no user instance yet, one is created, so the cast below always has
			// a pointer to work with. ChgUserInstance then stores that same pointer back for the
			// client.
			void* pUser = GetUserInstance(-1, hClient);
			if (pUser == null) {
				pUser = TranAddNewUserInstance(-1, hClient);
			}

			global::Torleren.PelnoVik.User.TorlerenUser user;
			IntPtr handlePtr = new IntPtr(pUser);
			// The pointer is taken as a GCHandle address, so the stored instance must hold a live
			// handle to a TorlerenUser or Target fails.
			GCHandle handle = GCHandle.FromIntPtr(handlePtr);
			user = (global::Torleren.PelnoVik.User.TorlerenUser)handle.Target;
			ChgUserInstance(-1, hClient, pUser);
			// The adaptor can be null here; the user lookup and ChgUserInstance still happen, but
			// no logout is sent.
			if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance != null) {
				JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.LogoutUser(user);
			}

		}

		return;
	}
	internal unsafe static void AlarmSetCurrentUserSession(short hClient) {
		if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance != null) {
			// The user is resolved the same way as in AlarmLogoutUser: an existing per-client
			// instance is used, or a new one is created. Unlike logout, this does not check the
			// alarm enable flags.
			void* pUser = GetUserInstance(-1, hClient);
			if (pUser == null) {
				pUser = TranAddNewUserInstance(-1, hClient);
			}

			global::Torleren.PelnoVik.User.TorlerenUser user;
			IntPtr handlePtr = new IntPtr(pUser);
			GCHandle handle = GCHandle.FromIntPtr(handlePtr);
			user = (global::Torleren.PelnoVik.User.TorlerenUser)handle.Target;
			// Clients that run inside the server process get the variant that ignores the client
			// flag. Other clients register the user only when ClientShouldRegisterUser returns
			// exactly 1; any other value, including other nonzero values, means false.
			if (ClientIsInProcServer(hClient) != 0) {
				JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.SetCurrentUserIgnoreIsClient(user);
			} else {
				byte registerUser = (byte)((ClientShouldRegisterUser(hClient) == 1) ? 1 : 0);
				JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.SetCurrentUser(user, registerUser != 0);
			}

		}

		return;
	}
	internal unsafe static void AlarmSetCurrentAsLocalUserSession(short hClient) {
		if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance != null) {
			void* pUser = GetUserInstance(-1, hClient);
			if (pUser == null) {
				pUser = TranAddNewUserInstance(-1, hClient);
			}

			global::Torleren.PelnoVik.User.TorlerenUser user;
			IntPtr handlePtr = new IntPtr(pUser);
			GCHandle handle = GCHandle.FromIntPtr(handlePtr);
			user = (global::Torleren.PelnoVik.User.TorlerenUser)handle.Target;
			// This matches the non-in-process branch of AlarmSetCurrentUserSession, except that
			// the user is set as the local user and in-process clients get no special case.
			byte registerUser = (byte)((ClientShouldRegisterUser(hClient) == 1) ? 1 : 0);
			JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.SetCurrentAsLocalUser(user, registerUser != 0);
		}

		return;
	}
	internal unsafe static void AlarmClientNotifyUserAreaChanged() {
		// The adaptor is null-checked as well as the enable flags, so this call is safe to make
		// before the adaptor exists.
		if (((AlarmDisableFlag == 0) && (nAlarmSupport != 0)) && (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance != null)) {
			JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.NotifyUserAreaChanged();
		}
		return;
	}

	/// <summary>
	/// Collects group entries by calling GrpFirst and then GrpNext until -1 is returned. If
	/// GrpFirst returns -1, an empty list is returned.
	/// </summary>
	internal unsafe static List<int> GrpGetGroupList(short hGroup) {
		short ret;
		List<int> groupBit = new List<int>();
		ret = GrpFirst(hGroup);
		if (ret != -1) {
			do {
				groupBit.Add(ret);
				ret = GrpNext(hGroup);
			} while (ret != -1);
		}
		return groupBit;
	}

	internal unsafe static void EventQueueClose() {
		// The reading task is killed first, then the event queue, broadcast queue and format it
		// uses are closed. Each handle is reset to -1 after closing; StartEventQueue uses
		// EventTask == -1 to decide whether to reopen.
		KerKill(EventTask);
		EventTask = -1;
		JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.EventManager.Close(EventQueue);
		EventQueue = -1;
		UsrQueClose(EventBroadcast);
		EventBroadcast = -1;
		FmtClose(EventFormat);
		EventFormat = -1;
	}
	internal unsafe static void EventQueueTask(short hTask) {
		// Records are read until the queue returns null. Each record is handled in two independent
		// steps: it is broadcast if a broadcast queue is open, and category flags are set if any
		// category actions exist.
		global::JaldeMex.AlmCommon.AlarmData alarmData = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.EventManager.Read(EventQueue);
		if (alarmData != null) {
			do {
				if (EventBroadcast != -1) {
					// Without a format, the record is still broadcast, with an empty string in
					// ItchBuf alongside its RecNo.
					if (EventFormat != -1) {
						AlarmDataToFmt(EventFormat, alarmData, JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetUserLocaleId());
						FmtToStr(EventFormat, (sbyte*)ItchBuf, ItchBufSize());
					} else {
						*(sbyte*)(ItchBuf) = 0;
					}
					UsrQueWrite(EventBroadcast, alarmData.RecNo, (sbyte*)ItchBuf);
				}
				if (AlarmHasCategoryActions() != 0) {
					AlarmSetCategoryFlags(alarmData.TypeNum, (short)alarmData.Category, alarmData.nLogState);
				}
				// When the kernel asks the task to pause, it returns at once and skips the sleep.
				// Records still queued are read on the next run.
				if (_KerPause() != 0) {
					return;
				}
				alarmData = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.EventManager.Read(EventQueue);
			} while (alarmData != null);
		}
		// The 100 ms sleep happens only after the queue has been fully drained.
		KerSleepEx(100);
	}
	internal unsafe static void StartEventQueue() {
		// EventQueueOpen is called only when no event task exists, so repeated calls do not open a
		// second queue.
		if (EventTask == -1)
			EventQueueOpen(null);

		return;
	}

	[System.Security.SecuritySafeCritical]
	internal unsafe static Dictionary<string, global::Torleren.Platform.Transport.ISession> SessionRootToValue(msclr.SessionDictionaryRoot* gcPtr) {
		// The slot holds a GCHandle value stored as a 64-bit integer. This conversion and Deref
		// below are identical; both cast Target to the session dictionary.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (Dictionary<string, global::Torleren.Platform.Transport.ISession>)handle.Target;
	}
	[System.Security.SecuritySafeCritical]
	internal unsafe static Dictionary<string, global::Torleren.Platform.Transport.ISession> SessionRootDeref(msclr.SessionDictionaryRoot* gcPtr) {
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (Dictionary<string, global::Torleren.Platform.Transport.ISession>)handle.Target;
	}
	[System.Security.SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void SessionRootFree(msclr.SessionDictionaryRoot* gcPtr) {
		// After Free the slot is set to 0, so it no longer holds the value of a freed handle.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Free();
		*(Int64*)gcPtr = 0;
	}
	[System.Security.SecuritySafeCritical]
	internal unsafe static global::JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration ConfigRootToValue(msclr.AlarmConfigurationRoot* gcPtr) {
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (global::JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration)handle.Target;
	}
	[System.Security.SecuritySafeCritical]
	internal unsafe static global::JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration ConfigRootDeref(msclr.AlarmConfigurationRoot* gcPtr) {
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (global::JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration)handle.Target;
	}
	[DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal unsafe static msclr.AlarmConfigurationRoot* ConfigRootAssign(msclr.AlarmConfigurationRoot* gcPtr, global::JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration value) {
		// Assign changes the Target of the handle already in the slot instead of allocating a new
		// one, so the slot value stays the same and the same pointer is returned.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Target = value;
		return gcPtr;
	}
	[DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal unsafe static void ConfigRootFree(msclr.AlarmConfigurationRoot* gcPtr) {
		// Same pattern as SessionRootFree: free the handle, then zero the slot.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Free();
		*(Int64*)gcPtr = 0;
	}
	[System.Security.SecuritySafeCritical]
	internal unsafe static global::Torleren.Platform.Tasks.ITask TaskRootDeref(msclr.TaskRoot* gcPtr) {
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (global::Torleren.Platform.Tasks.ITask)handle.Target;
	}

	[DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal unsafe static msclr.TaskRoot* TaskRootAssign(msclr.TaskRoot* gcPtr, global::Torleren.Platform.Tasks.ITask value) {
		// Retargets the existing task handle in place; the native slot itself is not changed.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Target = value;
		return gcPtr;
	}
	[System.Security.SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void TaskRootFree(msclr.TaskRoot* gcPtr) {
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Free();
		*(Int64*)gcPtr = 0;
	}
	[System.Security.SecuritySafeCritical]
	internal unsafe static global::Torleren.PelnoVik.Kernel.KernelTaskQueue QueueRootToValue(msclr.KernelTaskQueueRoot* gcPtr) {
		// ToValue and Deref for the queue root read the slot the same way and return the same
		// object.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (global::Torleren.PelnoVik.Kernel.KernelTaskQueue)handle.Target;
	}
	[System.Security.SecuritySafeCritical]
	internal unsafe static global::Torleren.PelnoVik.Kernel.KernelTaskQueue QueueRootDeref(msclr.KernelTaskQueueRoot* gcPtr) {
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		return (global::Torleren.PelnoVik.Kernel.KernelTaskQueue)handle.Target;
	}
	[System.Security.SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static msclr.KernelTaskQueueRoot* QueueRootAssign(msclr.KernelTaskQueueRoot* gcPtr, global::Torleren.PelnoVik.Kernel.KernelTaskQueue value) {
		// Same in-place retarget as the other Assign helpers.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Target = value;
		return gcPtr;
	}
	[System.Security.SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void QueueRootFree(msclr.KernelTaskQueueRoot* gcPtr) {
		// Frees the queue handle and zeroes its slot, like the other Free helpers.
		IntPtr handlePtr = new IntPtr(*(Int64*)gcPtr);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Free();
		*(Int64*)gcPtr = 0;
	}
	internal unsafe static void NativeHandleRelease(msclr.interop.details.NativeHandle* gcPtr) {
		// The 64-bit value in the slot is passed as-is to ReleaseNativeHandle; the slot is not
		// cleared afterwards.
		ReleaseNativeHandle(*(Int64*)gcPtr);
	}
	internal unsafe static void EmptyAllocatorRelease(std.EmptyAllocator* gcPtr) {

	}
	internal unsafe static void StringBufferRelease(std.StringBuffer._Bxty* gcPtr) {

	}
	internal unsafe static ulong AllocatorMaxSize(std.SizeAllocator* gcPtr) {
		// The maximum size reported is long.MaxValue converted to ulong, not ulong.MaxValue.
		return (ulong)long.MaxValue;
	}
	internal unsafe static short ErrUsrHw(short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc) {
		// Each ErrUsrHw wrapper calls ErrUsrHwExCluster and fills in defaults: device type 0, code
		// handle -1 and cluster -1. Each overload sets just one of these.
		return ErrUsrHwExCluster(hDevice, error, sErrPage, sErrDesc, 0, -1, -1);
	}
	internal unsafe static short ErrUsrHwByCodeHandle(short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc, short hCode) {
		return ErrUsrHwExCluster(hDevice, error, sErrPage, sErrDesc, 0, hCode, -1);
	}
	internal unsafe static short ErrUsrHwEx(short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc, short DeviceType) {
		return ErrUsrHwExCluster(hDevice, error, sErrPage, sErrDesc, DeviceType, -1, -1);
	}
	internal unsafe static short ErrUsrHwCluster(short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc, short hCluster) {
		return ErrUsrHwExCluster(hDevice, error, sErrPage, sErrDesc, 0, -1, hCluster);
	}
	internal static short ErrUsrHwReset(short hDevice, short error, short DeviceType) {
		// The reset path always passes cluster -1.
		return ErrUsrHwClusterReset(hDevice, error, DeviceType, -1);
	}
	internal static short GetNextAlarmList(short AlarmList, short Type) {
		// Example: from the head, type 13 goes to the inactive list, and any other type goes to
		// the active list.
		if (AlarmList == AlarmListHead) {
			return Type != 13 ? AlarmListActive : AlarmListInactive;
		}

		// From the active list, type 14 goes to the end and other types go to the inactive list.
		// Type 6 is excluded here and ends up returning -1, because the type 9 branch only checks
		// the inactive and cleared lists.
		if (AlarmList == AlarmListActive && Type != 6) {
			return Type != 14 ? AlarmListInactive : AlarmListEnd;
		}

		// Only type 9 moves on from the inactive list (to cleared) or from the cleared list (to
		// end). Any other pair, such as inactive with type 13, returns -1.
		if (Type == 9) {
			if (AlarmList == AlarmListInactive) {
				return AlarmListCleared;
			}

			if (AlarmList == AlarmListCleared) {
				return AlarmListEnd;
			}
		}
		return -1;
	}
	internal unsafe static short AlmHardRidMsg(short nMessage, short nCount, CLID_V* pCLIDs) {
		short iRet;
		iRet = 0;
		// When hardware alarms are disabled, no message is dispatched and 0 is returned. Message
		// 56 is accepted and ignored, and unknown messages return 274.
		if (AlarmHardDisableFlag == 0) {
			switch (nMessage) {
				case 33:
					// The CLID_V array is reinterpreted as RID entries; nCount is passed
					// unchanged.
					AlmHardRidRequest(nCount, (RID*)pCLIDs);
					break;
				case 34:
					AlmHardRidActivateClusters(nCount, (RID*)pCLIDs);
					break;
				case 35:
					AlmHardRidDeactivateClusters(nCount, (RID*)pCLIDs);
					break;
				case 56:
					break;
				default:
					iRet = 274;
					break;
			}
		}
		return iRet;
	}
	internal unsafe static void ContainerRelease(std.Container* _Container) {
		ContainerTidy(_Container);
	}
	internal unsafe static void AlmLocalIDInit(int* nLocalID, ushort nType) {
		*nLocalID = (nType & 3) << 29;
		return;
	}
	internal unsafe static void RegisterExitHandler() {
		// Registers OnProcessExit to run at process exit through _atexit_m.
		_atexit_m(&OnProcessExit);
	}
	internal unsafe static short UsrAlarmDisplay(short hAn, short Count, short Type, sbyte* sCluster, byte bNoDraw, sbyte* sFunc) {
		// UsrAlarmDisplay passes flag 0 and UsrAlarmDisplayLast passes 0x1; all other arguments go
		// to UsrAlarmDisplayCore unchanged.
		return UsrAlarmDisplayCore(hAn, Count, Type, 0, sCluster, bNoDraw, sFunc);
	}
	internal unsafe static short UsrAlarmDisplayLast(short hAn, short Count, short Type, sbyte* sCluster, byte bNoDraw, sbyte* sFunc) {
		return UsrAlarmDisplayCore(hAn, Count, Type, 0x1, sCluster, bNoDraw, sFunc);
	}
	internal unsafe static short UsrAlarmDisplayClusterAdd(short hAn, sbyte* sCluster) {
		short ret = AnClusterAdd(hAn, sCluster);
		// The status is passed to UsrErrTrap with 0 and also returned, so callers see the same
		// code that was trapped.
		UsrErrTrap(ret, 0);
		return ret;
	}
	internal unsafe static short UsrAlarmDisplayClusterRemove(short hAn, sbyte* sCluster) {
		short ret = AnClusterRemove(hAn, sCluster);
		UsrErrTrap(ret, 0);
		return ret;
	}
	internal unsafe static void UnblockCicodeString(short hCode, sbyte* result, short error, byte halt) {
		// The result string is stored with kind 7, and any error is trapped against hCode before
		// CodeReady releases the waiting code block. halt is reduced to 0 or 1.
		CodeResult(hCode, 7, result);
		if (error != 0) {
			UsrErrTrapByHandle(error, (short)(halt == 0 ? 0 : 1), hCode);
		}
		CodeReady(hCode);
	}
	internal unsafe static int UsrAlarmCount(short type, sbyte* filterCriteria, int iKeepAliveSeconds, int iCachedMode) {
		// The general count is the equipment count with equipment argument 0.
		return UsrAlarmCountEquipment(type, 0, filterCriteria, iKeepAliveSeconds, iCachedMode);
	}
	internal static void AlarmClientObserverOfInternalEvents(short hPage, short nEvent) {
		// The page handle and event number are turned into an event object, which is then passed
		// to the adaptor.
		var pagevent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.BuildObserverFunctionEvent(hPage, nEvent);
		JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.OnInternalEventObserved(pagevent);
	}
	internal static StringBuilder AlarmThresholdTagName(short Type, global::JaldeMex.AlmCommon.AlarmData data) {
		StringBuilder sb = new StringBuilder();
		// Example: tag T1 with Type 1 gives "T1.HIGH". Types outside 0–6 return an empty builder,
		// not an error.
		switch (Type) {
			case 0:
				sb.AppendFormat("{0}.{1}", data.Tag, "HIGHHIGH");
				break;
			case 1:
				sb.AppendFormat("{0}.{1}", data.Tag, "HIGH");
				break;
			case 2:
				sb.AppendFormat("{0}.{1}", data.Tag, "LOW");
				break;
			case 3:
				sb.AppendFormat("{0}.{1}", data.Tag, "LOWLOW");
				break;
			case 4:
				sb.AppendFormat("{0}.{1}", data.Tag, "DEADBAND");
				break;
			case 5:
				sb.AppendFormat("{0}.{1}", data.Tag, "DEVIATION");
				break;
			case 6:
				sb.AppendFormat("{0}.{1}", data.Tag, "RATE");
				break;
			default:
				break;
		}
		return sb;
	}
	internal static StringBuilder AlarmDelayTagName(short Type, global::JaldeMex.AlmCommon.AlarmData data) {
		StringBuilder sb = new StringBuilder();
		// These numbers do not match AlarmThresholdTagName: here Type 1 is HHDELAY, while there
		// Type 1 is HIGH. Type 0 is the plain DELAY of digital alarms.
		switch (Type) {
			case 0:
				sb.AppendFormat("{0}.{1}", data.Tag, "DELAY");
				break;
			case 1:
				sb.AppendFormat("{0}.{1}", data.Tag, "HHDELAY");
				break;
			case 2:
				sb.AppendFormat("{0}.{1}", data.Tag, "HDELAY");
				break;
			case 3:
				sb.AppendFormat("{0}.{1}", data.Tag, "LDELAY");
				break;
			case 4:
				sb.AppendFormat("{0}.{1}", data.Tag, "LLDELAY");
				break;
			case 5:
				sb.AppendFormat("{0}.{1}", data.Tag, "DEVDELAY");
				break;
			default:
				break;
		}
		return sb;
	}
	internal static int AlarmGetDelay(short Type, global::JaldeMex.AlmCommon.AlarmData data) {
		int value = -1;
		// TypeNum 1 and 9 are read as analog data and accept Type 1–5. TypeNum 0, 2 and 8 are read
		// as digital data and accept only Type 0. Any other combination traps 274 and returns -1.
		// The casts are direct, so data whose runtime type does not match throws
		// InvalidCastException.
		switch (data.TypeNum) {
			case 1:
			case 9:
				switch (Type) {
					case 1:
						value = ((global::JaldeMex.AlmCommon.AnalogAlarmData)data).HHDelay;
						break;
					case 2:
						value = ((global::JaldeMex.AlmCommon.AnalogAlarmData)data).HDelay;
						break;
					case 3:
						value = ((global::JaldeMex.AlmCommon.AnalogAlarmData)data).LDelay;
						break;
					case 4:
						value = ((global::JaldeMex.AlmCommon.AnalogAlarmData)data).LLDelay;
						break;
					case 5:
						value = ((global::JaldeMex.AlmCommon.AnalogAlarmData)data).DevDelay;
						break;
					default:
						UsrErrTrap(274, 0);
						break;
				}
				break;
			case 0:
			case 2:
			case 8:
				if (Type == 0)
					value = ((global::JaldeMex.AlmCommon.DigitalAlarmData)data).Delay;
				else
					UsrErrTrap(274, 0);
				break;
			default:
				UsrErrTrap(274, 0);
				break;
		}
		return value;
	}
	internal static float AlarmGetThreshold(short Type, global::JaldeMex.AlmCommon.AlarmData data) {
		float value = -1;
		// Unlike AlarmGetDelay, this uses 'as' and never traps. A wrong TypeNum, non-analog data
		// or a Type outside 0–6 all return -1 without any error.
		if (data.TypeNum == 1 || data.TypeNum == 9) {
			global::JaldeMex.AlmCommon.AnalogAlarmData analog = data as global::JaldeMex.AlmCommon.AnalogAlarmData;
			if (analog != null) {
				switch (Type) {
					case 0:
						value = analog.HighHigh;
						break;
					case 1:
						value = analog.High;
						break;
					case 2:
						value = analog.Low;
						break;
					case 3:
						value = analog.LowLow;
						break;
					case 4:
						value = analog.Deadband;
						break;
					case 5:
						value = analog.Deviation;
						break;
					case 6:
						value = analog.Rate;
						break;
					default:
						break;
				}
			}
		}
		return value;
	}
	internal unsafe static short UsrEventDelete(short Mode, short handle, sbyte* sCluster) {
		// Only modes 0 and 1 are forwarded, as message 46 with no cluster. Other modes return 317
		// without calling UsrErrTrap.
		switch (Mode) {
			case 0:
			case 1: {
					short ret;
					ret = AlmGroupMsg(Mode, handle, 46, -1, 0, null);
					return ret;
				}
		}
		return 317;
	}
	internal unsafe static short AlmGroupMsg(short Mode, short handle, short nMessage, short hCluster, int arg1, sbyte* arg2) {
		short ret = 0;
		// View-only clients are refused with 514, and view-only licences with 317, unless the
		// message is 33 in a mode other than 3. The client view-only check comes first.
		if (ClientGetViewOnly() != 0 && (33 != nMessage || 3 == Mode)) {
			ret = 514;
		}
		else if (bViewOnlyClientLic != 0 && (33 != nMessage || 3 == Mode)) {
			ret = 317;
		}
		else if (AlarmDisableFlag == 0 && nAlarmSupport != 0) {
			if (UserInstWnd != -1) {
				switch (Mode) {
					case 0:
						ret = AlmSingleMsg(handle, nMessage, arg1, arg2);
						break;
					case 1:
						ret = AlmPageMsg(handle, nMessage, arg1, arg2);
						break;
					case 2:
						// Mode 2 needs a cluster handle of 0 or more, except when handle is 255,
						// which is accepted with a negative cluster. Mode 3 always needs a cluster
						// of 0 or more; otherwise 402 is returned.
						ret = (short)((hCluster < 0 && handle != 255) ? 402 : AlmQueryCatMsg(hCluster, handle, nMessage, arg1, arg2));
						break;
					case 3:
						ret = (short)((hCluster >= 0) ? AlmQueryPriMsg(hCluster, handle, nMessage, arg1, arg2) : 402);
						break;
					default:
						ret = 274;
						break;
				}
				// cbStateChange(0) runs after every mode in this branch, including the 274
				// default.
				cbStateChange(0);
			}
			else {
				// When UserInstWnd is -1, only the query modes 2 and 3 are handled; modes 0 and 1
				// return 256.
				switch (Mode) {
					case 2:
						ret = (short)((hCluster < 0 && handle != 255) ? 402 : AlmQueryCatMsg(hCluster, handle, nMessage, arg1, arg2));
						cbStateChange(0);
						break;
					case 3:
						ret = (short)((hCluster >= 0) ? AlmQueryPriMsg(hCluster, handle, nMessage, arg1, arg2) : 402);
						cbStateChange(0);
						break;
					default:
						ret = 256;
						break;
				}
			}
		}
		else {
			ret = 284;
		}
		// Every path, including success with 0, ends by passing the result to UsrErrTrap.
		UsrErrTrap(ret, 0);
		return ret;
	}
	internal unsafe static void AlarmNotifyVarChangeExit() {
		// The update task is killed before the queue is drained, so nothing else is reading it.
		// Each pending item is posted with 281 before the queue handle is reset to -1.
		KerKill(hAlarmUpdateTask);
		hAlarmUpdateTask = -1;
		if (hAlarmUpdateItc >= 0) {
			NOTIFYPOST* data = (NOTIFYPOST*)QueRead(hAlarmUpdateItc);
			if (data != null) {
				do {
					AlarmNotifyVarPost(281, data);
					data = (NOTIFYPOST*)QueRead(hAlarmUpdateItc);
				} while (data != null);
			}
			hAlarmUpdateItc = -1;
		}
	}
	internal unsafe static int UsrAlmTagBrowseOpen(sbyte* pFilter, sbyte* pFields, sbyte* pCluster, short autoCloseMode) {
		// Tag browsing passes 1 and 2 with no row limit (-1), while summary browsing passes 2 and
		// 3 with the caller's rowLimit.
		return AlmBrowseOpen(1, 2, pFilter, pFields, pCluster, -1, autoCloseMode);
	}
	internal unsafe static int UsrAlmSummaryBrowseOpen(sbyte* pFilter, sbyte* pFields, sbyte* pCluster, int rowLimit, short autoCloseMode) {
		return AlmBrowseOpen(2, 3, pFilter, pFields, pCluster, rowLimit, autoCloseMode);
	}
	internal unsafe static short UsrAlarmFilterClose(sbyte* sFilterName) {
		short ret = 0;		/* Return value */
		if (AlarmDisableFlag == 0 && nAlarmSupport != 0) {
			// The filter can only be destroyed from inside a code block, because the adaptor takes
			// hCode. Outside one, 282 is returned.
			short hCode = CodeBlock();
			if (hCode == -1) {	/* Not in CodeBlock */
				ret = 282;
			}
			else {
				// On success the method returns 0 at once, without CodeReady or UsrErrTrap.
				// CodeReady is called here only when the adaptor returns false.
				if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.NamedAlarmFilterDestroy(new string(sFilterName), hCode)) {
					return ret;
				}
				CodeReady(hCode);
				ret = 274;
			}
			UsrErrTrap(ret, 0);
		}
		else {
			// When alarms are disabled, 284 is returned without going through UsrErrTrap.
			ret = 284;
		}
		return ret;
	}
	internal unsafe static short UsrAlarmFilterEditClose(short session) {
		// Any failure, whether alarms are disabled or the session is not found, gives 269, and
		// nothing is trapped.
		if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.RemoveFilterSession(session))
			return 0;

		return 269;
	}
	internal unsafe static short UsrAlarmFilterEditCommit(short session) {
		short ret = 0;		/* Return value */
		if (AlarmDisableFlag == 0 && nAlarmSupport != 0) {
			// Session -1 gives 269 before any code block check is made.
			if (session == -1) {
				ret = 269;
			}
			else {
				short hCode = CodeBlock();
				if (hCode == -1) {
					ret = 282;
				}
				else {
					// As in UsrAlarmFilterClose, success returns 0 and leaves hCode to the
					// adaptor. On failure the code block is released here and 274 is trapped.
					if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.CommitFilterEditSession(session, hCode)) {
						return ret;
					}
					ret = 274;
					CodeReady(hCode);
				}
			}
			UsrErrTrap(ret, 0);
		}
		else {
			ret = 284;
		}
		return ret;
	}
	internal unsafe static sbyte* UsrAlarmFilterEditFirst(short session) {
		// Ensure empty result (incase the call returns nothing)
		*StrReg = 0;

		if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && session != -1) {
			JaldeMex.AlmCommon.IRowFilterSession filterSession = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetFilterSession(session);
			if (filterSession != null) {
				JaldeMex.AlmCommon.IRowFilterBrowser browser = filterSession.Browser;
				if (browser != null) {
					sbyte* ptr;
					// The managed string is copied into temporary ANSI memory, copied into StrReg
					// within 256 bytes, and the temporary memory is freed. StrReg is returned, so
					// callers get the shared buffer and not their own copy.
					var HGMem = Marshal.StringToHGlobalAnsi(browser.FirstRowFilter);
					ptr = (sbyte*)HGMem.ToPointer();

					strcpy_s(StrReg, 256, ptr);

					Marshal.FreeHGlobal(HGMem);
				}
			}
		}
		return StrReg;
	}
	internal unsafe static sbyte* UsrAlarmFilterEditNext(short session) {
		// Ensure empty result (incase the call returns nothing)
		*StrReg = 0;

		if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && session != -1) {
			JaldeMex.AlmCommon.IRowFilterSession filterSession = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetFilterSession(session);
			if (filterSession != null) {
				JaldeMex.AlmCommon.IRowFilterBrowser browser = filterSession.Browser;
				// Unlike First, Prev and Last, Next also requires HasMore. At the end, the empty
				// string set above is returned.
				if (browser != null && browser.HasMore) {
					sbyte* ptr;
					var HGMem = Marshal.StringToHGlobalAnsi(browser.NextRowFilter);
					ptr = (sbyte*)HGMem.ToPointer();

					strcpy_s(StrReg, 256, ptr);

					Marshal.FreeHGlobal(HGMem);
				}
			}
		}
		return StrReg;
	}
	internal unsafe static sbyte* UsrAlarmFilterEditPrev(short session) {
		// Ensure empty result (incase the call returns nothing)
		*StrReg = 0;

		if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && session != -1) {
			JaldeMex.AlmCommon.IRowFilterSession filterSession = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetFilterSession(session);
			if (filterSession != null) {
				JaldeMex.AlmCommon.IRowFilterBrowser browser = filterSession.Browser;
				if (browser != null) {
					sbyte* ptr;
					// Prev uses the same copy sequence as First. Any failed check along the way
					// leaves StrReg empty.
					var HGMem = Marshal.StringToHGlobalAnsi(browser.PrevRowFilter);
					ptr = (sbyte*)HGMem.ToPointer();

					strcpy_s(StrReg, 256, ptr);

					Marshal.FreeHGlobal(HGMem);
				}
			}
		}
		return StrReg;
	}
	internal unsafe static sbyte* UsrAlarmFilterEditLast(short session) {
		// Ensure empty result (incase the call returns nothing)
		*StrReg = 0;

		if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && session != -1) {
			JaldeMex.AlmCommon.IRowFilterSession filterSession = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetFilterSession(session);
			if (filterSession != null) {
				JaldeMex.AlmCommon.IRowFilterBrowser browser = filterSession.Browser;
				if (browser != null) {
					sbyte* ptr;
					// Last is copied the same way. An unknown session gives the empty result.
					var HGMem = Marshal.StringToHGlobalAnsi(browser.LastRowFilter);
					ptr = (sbyte*)HGMem.ToPointer();

					strcpy_s(StrReg, 256, ptr);

					Marshal.FreeHGlobal(HGMem);
				}
			}
		}
		return StrReg;
	}
	internal unsafe static byte UsrAlarmFilterEditHasField(short session, sbyte* fieldNames) {
		if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && session != -1) {
			JaldeMex.AlmCommon.IRowFilterSession filterSession = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetFilterSession(session);
			if (filterSession != null) {
				JaldeMex.AlmCommon.IRowFilterBrowser browser = filterSession.Browser;
				if (browser != null) {
					// The field names are converted to a managed string and passed whole to
					// HasField. 1 is returned only when alarms are enabled, the session and
					// browser exist, and HasField is true.
					if (browser.HasField(new string(fieldNames))) {
						return 1;
					}
				}
			}
		}
		return 0;
	}
}
