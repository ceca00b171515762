/*
 * Exposes the CSA client API as static entry points that take raw pointers and integer handles
 * from native callers. Tag, subscription and cluster calls go to the bridge in activeCsaToPsi, and
 * value-handle calls go to the cache in activeTagValueCache. Each guarded entry point checks its
 * target for null first. Calls that return a status then yield ErrorNotInitialized, calls that
 * return a handle or number yield -1 or zero and write the error through the caller's pointer, and
 * calls that fill a text buffer also leave an empty string in it. Helpers further down turn PSI
 * tag values and operation statuses into the numbers, value kinds, error codes and text that the
 * API hands back, and create the single bridge instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Transport;

using CsaApi;

/// <summary>
/// Entry points of the client API.
/// Each call is forwarded to the active CSA to PSI bridge or to the tag value cache.
/// </summary>
internal static unsafe partial class CsaExports
{
	// returned while the bridge or the value cache has not been created
	private const short ErrorNotInitialized = 256;

	// error codes for the operation status values, indexed by status number
	private static readonly short[] OperationStatusErrors =
	{
		0, 256, 256, 274, 256, 272, 434, 257, 32, 405,
		403, 23, 22, 281, 532, 256, 402, 12, 21, 424,
		24, 54, 9, 25, 259, 256, 9, 9, 3, 274,
		276
	};

	#region Application domain

	/// <summary>
	/// Answers 1 or 0 instead of a bool because the result crosses to native callers as a byte.
	/// </summary>
	internal static byte CSAIsDefaultAppDomain()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain() ? (byte)1 : (byte)0;
	}

	/// <summary>
	/// Forwards unconditionally; unlike most entry points here it makes no bridge or cache check.
	/// </summary>
	internal static void CSASignalNormalExit()
	{
		SignalNormalExit();
	}

	#endregion

	#region TAGS

	/// <summary>
	/// The four pointer arrays are read in parallel, so entry i of each describes the same tag and
	/// each must hold at least count entries.
	/// </summary>
	internal static short CSATagsAdd(sbyte** sTagNames, sbyte** sClusterNames, sbyte** sEquipments, sbyte** sItems, int count)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.TagsAdd(sTagNames, sClusterNames, sEquipments, sItems, count);
	}

	/// <summary>
	/// Handle-returning entry points report failure with -1 and put the reason in *error. A null
	/// error pointer is accepted and simply receives nothing.
	/// </summary>
	internal static int CSAResolve(sbyte* sCluster, sbyte* sTag, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return -1;
		}

		return activeCsaToPsi.Resolve(sCluster, sTag, error);
	}

	internal static short CSAUnresolve(int hTag)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.Unresolve(hTag);
	}

	internal static short CSATagGetCachedProperty(sbyte* sClusterName, sbyte* sTagName, sbyte* sPropName, int hVal)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.TagGetCachedProperty(sClusterName, sTagName, sPropName, hVal);
	}

	#endregion

	#region Subscriptions

	/// <summary>
	/// The byte flags, the poll time, the deadband and the scale mode are handed to the bridge
	/// unchanged. When no bridge exists, the result is -1 with *error set.
	/// </summary>
	internal static int CSASubscribe(sbyte* sClusterName, sbyte* sTagName, sbyte* sElementName, uint pollTime, double dDeadband, ScaleMode mode, short* error,
		byte mustCount, byte writeLocal, byte bRoundToFormat, byte bLightweight, byte bNoUpdateForDuplicateValues)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return -1;
		}

		return activeCsaToPsi.Subscribe(sClusterName, sTagName, sElementName, pollTime, dDeadband, mode, error,
			mustCount, writeLocal, bRoundToFormat, bLightweight, bNoUpdateForDuplicateValues);
	}

	internal static int CSASubscribeConstant(sbyte* sValue, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return -1;
		}

		return activeCsaToPsi.SubscribeConstant(sValue, error);
	}

	internal static short CSAUnsubscribe(int hSubs)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.Unsubscribe(hSubs);
	}

	internal static short CSAUnsubscribeConstant(int hSubs)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.UnsubscribeConstant(hSubs);
	}

	/// <summary>
	/// With no bridge this reports 0 instead of an error, because the byte result carries no error
	/// code. A caller cannot tell this case apart from a real no-change answer.
	/// </summary>
	internal static byte CSASubscriptionHasValueChanged(int hSubs)
	{
		if (activeCsaToPsi == null)
			return 0;

		return activeCsaToPsi.SubscriptionHasValueChanged(hSubs);
	}

	internal static short CSASubscriptionGetValueProperties(int hSubs, int index, CSAValueType* pValueType, ulong* pQuality,
		ulong* pTimestamp, ulong* pValueTimestamp, ulong* pQualityTimestamp)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.SubscriptionGetValueProperties(hSubs, index, pValueType, pQuality, pTimestamp, pValueTimestamp, pQualityTimestamp);
	}

	internal static short CSASubscriptionGetValueQuality(int hSubs, CtQuality* pQuality)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.SubscriptionGetValueQuality(hSubs, pQuality);
	}

	internal static short CSASubscriptionGetValueQualityAsString(CtQuality* pQuality, sbyte* pszBuffer, int nSize)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.SubscriptionGetValueQualityAsString(pQuality, pszBuffer, nSize);
	}

	internal static short CSASubscriptionGetValueQualityAsError(int hSubs)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.SubscriptionGetValueQualityAsError(hSubs);
	}

	/// <summary>
	/// Timestamp getters return 0 with *error set when no bridge exists, so a zero timestamp alone
	/// does not mean success and callers must check *error.
	/// </summary>
	internal static long CSASubscriptionGetTimestamp(int hSubs, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0L;
		}

		return activeCsaToPsi.SubscriptionGetTimestamp(hSubs, error);
	}

	internal static long CSASubscriptionGetQualityTimestamp(int hSubs, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0L;
		}

		return activeCsaToPsi.SubscriptionGetQualityTimestamp(hSubs, error);
	}

	internal static long CSASubscriptionGetValueTimestamp(int hSubs, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0L;
		}

		return activeCsaToPsi.SubscriptionGetValueTimestamp(hSubs, error);
	}

	internal static short CSASubscriptionGetValueAsString(int hSubs, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.SubscriptionGetValueAsString(hSubs, index, pBuffer, nBufSize, bRegionalFormat);
	}

	internal static int CSASubscriptionGetValueAsInt(int hSubs, int index, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0;
		}

		return activeCsaToPsi.SubscriptionGetValueAsInt(hSubs, index, error);
	}

	internal static uint CSASubscriptionGetValueAsULong(int hSubs, int index, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0u;
		}

		return activeCsaToPsi.SubscriptionGetValueAsULong(hSubs, index, error);
	}

	internal static double CSASubscriptionGetValueAsDouble(int hSubs, int index, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0d;
		}

		return activeCsaToPsi.SubscriptionGetValueAsDouble(hSubs, index, error);
	}

	/// <summary>
	/// When no bridge exists, the first byte of the buffer is set to zero so a caller that ignores
	/// the status still reads an empty string. The write is skipped when the buffer is null or
	/// nBufSize is not positive, which keeps it inside the caller's buffer.
	/// </summary>
	internal static short CSASubscriptionGetTag(int hSubs, sbyte* pBuffer, int nBufSize, SubGetTagMode mode)
	{
		if (activeCsaToPsi == null)
		{
			if (pBuffer != null && nBufSize > 0)
				*pBuffer = 0;
			return ErrorNotInitialized;
		}

		return activeCsaToPsi.SubscriptionGetTag(hSubs, pBuffer, nBufSize, mode);
	}

	internal static short CSASubscriptionGetElement(int hSubs, sbyte* pBuffer, int nBufSize)
	{
		if (activeCsaToPsi == null)
		{
			if (pBuffer != null && nBufSize > 0)
				*pBuffer = 0;
			return ErrorNotInitialized;
		}

		return activeCsaToPsi.SubscriptionGetElement(hSubs, pBuffer, nBufSize);
	}

	#endregion

	#region Managed subscriptions

	/// <summary>
	/// The managed subscription entry points forward without the activeCsaToPsi check made
	/// elsewhere. The methods they call therefore receive every request, including those made
	/// before any bridge is set.
	/// </summary>
	internal static int CSAManagedSubscribe(sbyte* expression, sbyte* cluster, sbyte* tag, sbyte* element, uint pollTime, double deadband,
		short scaleModeNumber, byte writeLocal, byte bLightweight, uint timeout, short* error)
	{
		return ManagedSubscribe(expression, cluster, tag, element, pollTime, deadband, scaleModeNumber, writeLocal, bLightweight, timeout, error);
	}

	internal static int CSALookupManagedSubscriptionHandle(sbyte* expression, uint pollTime, double deadband, short scaleModeNumber, byte bLightweight)
	{
		return LookupManagedSubscriptionHandle(expression, pollTime, deadband, scaleModeNumber, bLightweight);
	}

	/// <summary>
	/// isExiting arrives as a byte, zero or non-zero, and is passed straight to
	/// ManagedSubsGarbageCollect.
	/// </summary>
	internal static void CSAManagedSubsGarbageCollect(byte isExiting)
	{
		ManagedSubsGarbageCollect(isExiting);
	}

	#endregion

	#region VALUES

	/// <summary>
	/// Value handles come from activeTagValueCache through AllocValue. A result of -1 with *error
	/// set to ErrorNotInitialized means no cache exists. Handles are released through CSAValueFree,
	/// which forwards to FreeValue.
	/// </summary>
	internal static int CSAValueCreate(short* error)
	{
		if (activeTagValueCache == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return -1;
		}

		return activeTagValueCache.AllocValue(error);
	}

	internal static short CSAValueFree(int hVal)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return activeTagValueCache.FreeValue(hVal);
	}

	internal static short CSAValueGetAsString(int hVal, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (activeTagValueCache == null)
		{
			if (pBuffer != null && nBufSize > 0)
				*pBuffer = 0;
			return ErrorNotInitialized;
		}

		return activeTagValueCache.GetValueAsString(hVal, index, pBuffer, nBufSize, bRegionalFormat);
	}

	internal static short CSAValueSetAsString(int hVal, int index, sbyte* val)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return activeTagValueCache.SetValueAsString(hVal, index, val);
	}

	/// <summary>
	/// The short length is widened to int on the way into SetTagValueIntArray and cast back to
	/// short there, so on this path it reaches the cache unchanged. pIntArray is passed along as
	/// given.
	/// </summary>
	internal static short CSAValueSetAsIntArray(int hVal, short length, int* pIntArray)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return SetTagValueIntArray(activeTagValueCache, hVal, length, pIntArray);
	}

	internal static short CSAValueSetAsDoubleArray(int hVal, short length, double* pDoubleArray)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return SetTagValueDoubleArray(activeTagValueCache, hVal, length, pDoubleArray);
	}

	internal static int CSAValueGetAsInt(int hVal, int index, short* error)
	{
		if (activeTagValueCache == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0;
		}

		return activeTagValueCache.GetValueAsInt32(hVal, index, error);
	}

	/// <summary>
	/// Setters go through the SetTagValue helpers rather than calling the cache directly. Each
	/// helper takes the cache as a parameter, so it works with whatever CSATagValueCache it is
	/// given.
	/// </summary>
	internal static short CSAValueSetAsInt(int hVal, int index, int val)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return SetTagValueInt(activeTagValueCache, hVal, index, val);
	}

	internal static uint CSAValueGetAsULong(int hVal, int index, short* error)
	{
		if (activeTagValueCache == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0u;
		}

		return activeTagValueCache.GetValueAsUInt32(hVal, index, error);
	}

	internal static short CSAValueSetAsULong(int hVal, int index, uint val)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return SetTagValueUInt(activeTagValueCache, hVal, index, val);
	}

	internal static double CSAValueGetAsDouble(int hVal, int index, short* error)
	{
		if (activeTagValueCache == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return 0d;
		}

		return activeTagValueCache.GetValueAsDouble(hVal, index, error);
	}

	internal static short CSAValueSetAsDouble(int hVal, int index, double val)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return SetTagValueDouble(activeTagValueCache, hVal, index, val);
	}

	internal static short CSAValueSetAsULongLong(int hVal, int index, ulong val)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return SetTagValueULongLong(activeTagValueCache, hVal, index, val);
	}

	/// <summary>
	/// Like CSAValueGetAsString, but it also reports the value's type through pValueType. The
	/// buffer is emptied the same way when no cache exists.
	/// </summary>
	internal static short CSAValueGetAsByteString(int hVal, int index, CSAValueType* pValueType, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (activeTagValueCache == null)
		{
			if (pBuffer != null && nBufSize > 0)
				*pBuffer = 0;
			return ErrorNotInitialized;
		}

		return activeTagValueCache.GetValueAsByteString(hVal, index, pValueType, pBuffer, nBufSize, bRegionalFormat);
	}

	/// <summary>
	/// Quality and timestamp getters write through the caller's pointer and return only a status,
	/// so on ErrorNotInitialized the pointed-to value is left untouched.
	/// </summary>
	internal static short CSAValueGetQuality(int hVal, int index, ulong* pVal)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return activeTagValueCache.GetValueQuality(hVal, index, pVal);
	}

	internal static short CSAValueGetTimestamp(int hVal, int index, ulong* pVal)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return activeTagValueCache.GetTimestamp(hVal, index, pVal);
	}

	internal static short CSAValueGetQualityTimestamp(int hVal, int index, ulong* pVal)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return activeTagValueCache.GetQualityTimestamp(hVal, index, pVal);
	}

	internal static short CSAValueGetValueTimestamp(int hVal, int index, ulong* pVal)
	{
		if (activeTagValueCache == null)
			return ErrorNotInitialized;

		return activeTagValueCache.GetValueTimestamp(hVal, index, pVal);
	}

	/// <summary>
	/// Returns tagValueCacheInstance, a field distinct from activeTagValueCache, which is the field
	/// the value entry points check.
	/// </summary>
	internal static CSATagValueCache GetTagValueCache()
	{
		return tagValueCacheInstance;
	}

	internal static short SetTagValueInt(CSATagValueCache cache, int hVal, int index, int val)
	{
		return cache.SetValueAsInt32(hVal, index, val);
	}

	/// <summary>
	/// length is cast to short before it reaches the cache, and an unchecked cast wraps any larger
	/// int: 40000 would become -25536. Values that start as a short, as from CSAValueSetAsIntArray,
	/// pass through unchanged.
	/// </summary>
	internal static short SetTagValueIntArray(CSATagValueCache cache, int hVal, int length, int* pIntArray)
	{
		return cache.SetValueAsIntArray(hVal, (short)length, pIntArray);
	}

	internal static short SetTagValueDoubleArray(CSATagValueCache cache, int hVal, int length, double* pDoubleArray)
	{
		return cache.SetValueAsDoubleArray(hVal, (short)length, pDoubleArray);
	}

	internal static short SetTagValueUInt(CSATagValueCache cache, int hVal, int index, uint val)
	{
		return cache.SetValueAsUInt32(hVal, index, val);
	}

	internal static short SetTagValueDouble(CSATagValueCache cache, int hVal, int index, double val)
	{
		return cache.SetValueAsDouble(hVal, index, val);
	}

	internal static short SetTagValueULongLong(CSATagValueCache cache, int hVal, int index, ulong val)
	{
		return cache.SetValueAsUInt64(hVal, index, val);
	}

	#endregion

	#region CLUSTERS

	internal static short CSAClusterAdd(sbyte* sClusterName)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.ClusterAdd(sClusterName);
	}

	internal static short CSAClusterEnable(sbyte* sClusterName)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.ClusterEnable(sClusterName);
	}

	internal static short CSAClusterDisable(sbyte* sClusterName)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.ClusterDisable(sClusterName);
	}

	/// <summary>
	/// With no bridge this returns 0 rather than ErrorNotInitialized, so before initialization a
	/// caller gets 0 as the cluster status.
	/// </summary>
	internal static short CSAClusterStatus(sbyte* sClusterName)
	{
		if (activeCsaToPsi == null)
			return 0;

		return activeCsaToPsi.ClusterStatus(sClusterName);
	}

	/// <summary>
	/// The session arrives as an opaque native pointer and is unwrapped by AddClusterSession below
	/// before it reaches the cluster.
	/// </summary>
	internal static short CSAClusterAddSession(sbyte* sClusterName, void* sessionInst, ClusterServiceType type)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return AddClusterSession(activeCsaToPsi, sClusterName, sessionInst, type);
	}

	/// <summary>
	/// Resolves the session proxy behind a GC handle and adds its session to the cluster.
	/// </summary>
	internal static short AddClusterSession(CsaToPsiBridge csaToPsi, sbyte* sClusterName, void* sessionInstance, ClusterServiceType type)
	{
		// sessionInstance must be the IntPtr form of a GCHandle, as produced by GCHandle.ToIntPtr,
		// and FromIntPtr throws on a zero pointer. The handle is not freed here, so releasing it
		// stays with its owner.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(sessionInstance));
		// The handle's target must be a SessionProxy or the cast throws InvalidCastException. Only
		// its Session is passed on, to the overload that takes a session object.
		SessionProxy sessionProxy = (SessionProxy)handle.Target;

		return AddClusterSession(csaToPsi, sClusterName, sessionProxy.Session, type);
	}

	#endregion

	#region Licensing and statistics

	/// <summary>
	/// Returns 0 when no bridge exists, which looks the same as an empty point count.
	/// </summary>
	internal static int CSAGetPointCount()
	{
		if (activeCsaToPsi == null)
			return 0;

		return activeCsaToPsi.GetPointCount();
	}

	/// <summary>
	/// Without a bridge the licensed point is dropped, and the void result gives the caller no sign
	/// of it.
	/// </summary>
	internal static void CSAAddRemoteClientComponentPoint(LICENSED_POINT licPoint)
	{
		if (activeCsaToPsi != null)
			activeCsaToPsi.AddRemoteClientComponentPoint(licPoint);
	}

	internal static void CSAResetStats()
	{
		ResetStats();
	}

	/// <summary>
	/// Registers a local tag with the licensed tag list, counting every element of an array tag.
	/// </summary>
	internal static void RegisterLocalTag(LicensedTags licensedTags, LocalTag localTag)
	{
		// A scalar tag, or one with no data type, counts as one element, while an array tag counts
		// ArraySize elements. A 10-element array tag therefore adds 10 under its single reference.
		int numElements = 1;
		TypeDescriptor dataType = ((BaseTag)localTag).DataType;

		if (dataType != null && dataType.IsArray)
			numElements = dataType.ArraySize;

		licensedTags.Add(((BaseTag)localTag).Reference, numElements);
	}

	#endregion

	#region CTAPI_INTERFACE

	/// <summary>
	/// The bridge writes the count through result. With no bridge the pointed-to int keeps whatever
	/// the caller put there.
	/// </summary>
	internal static short CSAVarTagBrowseNumRecords(int sessionHandle, int* result)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.VarTagBrowseNumRecords(sessionHandle, result);
	}

	/// <summary>
	/// fieldValueBufSize is a short, so at this boundary a field value buffer can be described by
	/// at most 32767 bytes.
	/// </summary>
	internal static short CSAVarTagBrowseGetField(int sessionHandle, sbyte* fieldName, sbyte* fieldValue, short fieldValueBufSize, byte bRegionalFormat)
	{
		if (activeCsaToPsi == null)
			return ErrorNotInitialized;

		return activeCsaToPsi.VarTagBrowseGetField(sessionHandle, fieldName, fieldValue, fieldValueBufSize, bRegionalFormat);
	}

	#endregion

	#region Bridge instance

	/// <summary>
	/// Returns csaToPsiInstance, the field that CreateCsaToPsi sets. The guarded entry points
	/// consult activeCsaToPsi instead.
	/// </summary>
	internal static CsaToPsiBridge GetCsaToPsiInstance()
	{
		return csaToPsiInstance;
	}

	/// <summary>
	/// Creates the single bridge instance.
	/// </summary>
	/// <returns>false if the bridge already exists.</returns>
	internal static bool CreateCsaToPsi(ITaskQueue csaTaskQueue, ITaskManager psiClientTaskManager,
		DelayedEnqueueManager delayedEnqueueManager, List<LocalTagDefinition> localTagDefs, byte bRegionalNumbersFormat)
	{
		// A second call keeps the existing bridge and ignores all of its arguments, so queues,
		// managers and tag definitions passed later have no effect.
		if (csaToPsiInstance != null)
			return false;

		csaToPsiInstance = new CsaToPsiBridge(csaTaskQueue, psiClientTaskManager, delayedEnqueueManager, localTagDefs, bRegionalNumbersFormat);
		return true;
	}

	/// <summary>
	/// Called when a remote tag has been added: the tag is resolved and released again.
	/// </summary>
	internal static void HandleRemoteTagAdded(RemoteTagAddedEventArgs args)
	{
		// Works on csaToPsiInstance, so CreateCsaToPsi must have succeeded before this handler
		// runs. GetTag is called with false as its second argument.
		ITag tag = csaToPsiInstance.GetTag(args.Reference, false);
		// Resolve and Unresolve are called as a pair in this order, so the tag is resolved and
		// then released again before the handler returns.
		tag.Resolve();
		tag.Unresolve();
	}

	internal static void OnTagValueTaskCompleted(Task<TagValue> task)
	{
	}

	internal static void OnTagWriteTaskCompleted(Task<TagWriteStatus, IList<PSIAttribute>> task)
	{
	}

	#endregion

	#region "ASYNC"

	/// <summary>
	/// Maps an OperationStatus received from a PSI task callback to an error code.
	/// </summary>
	/// <param name="status">OperationStatus received from a PSI Task Callback.</param>
	/// <returns>0 on success, else the error code; 256 for statuses without a mapping.</returns>
	internal static short ToErrorCode(OperationStatus status)
	{
		// The enum is read as its integer value, and a negative or too-large number fails the
		// range check and yields 256. For example, status 30 returns 276, while status 31 falls
		// outside the 31-entry table and returns 256.
		int statusNumber = (int)status;

		if (statusNumber >= 0 && statusNumber < OperationStatusErrors.Length)
			return OperationStatusErrors[statusNumber];

		return 256;
	}

	#endregion

	#region Value conversion

	/// <summary>
	/// Reads bytes up to the first zero byte as ANSI text; Marshal.PtrToStringAnsi returns null
	/// when unMan is null.
	/// </summary>
	internal static string ReadAnsiString(sbyte* unMan)
	{
		return Marshal.PtrToStringAnsi((IntPtr)unMan);
	}

	/// <summary>
	/// Returns the value of a tag value and sets the error derived from its quality.
	/// </summary>
	internal static IPSIValue TagValueToPsiValue(TagValue tagValue, short* error)
	{
		// The quality is turned into an error before the value is examined, so a present value can
		// still come back with a non-zero error when its quality is not good.
		short qualityError = QualityToError(tagValue.Quality);
		IPSIValue value = tagValue.Value;

		// A missing value never comes back with a zero error. Good quality with no value is logged
		// as a warning and reported as 256; otherwise the quality error itself is reported.
		if (value == null)
		{
			if (qualityError == 0)
			{
				Logger.Write("CSAUtils::TagValueAsPSIValue() - Illegal operation no internal value but quality good", 0, TraceEventType.Warning, "CSAToPSI");
				if (error != null)
					*error = 256;
			}
			else if (error != null)
			{
				*error = qualityError;
			}

			return null;
		}

		// error is written even when qualityError is 0, which overwrites anything the caller left
		// in that slot.
		if (error != null)
			*error = qualityError;

		return value;
	}

	internal static CSAValueType GetCsaValueType(TagValue tagValue)
	{
		// A null value reports Invalid. A type code outside the listed cases, such as Int64,
		// UInt64, Decimal or DateTime, leaves Unknown.
		if (tagValue.Value == null)
			return CSAValueType.Invalid;

		CSAValueType valueType = CSAValueType.Unknown;

		// Boolean, Char and the integer types up to Int32 become Integer, and UInt32 alone becomes
		// ULong. Single and Double become Double, and String becomes ByteString.
		switch ((TypeCode)tagValue.Value.TypeInformation)
		{
			case TypeCode.Boolean:
			case TypeCode.Char:
			case TypeCode.SByte:
			case TypeCode.Byte:
			case TypeCode.Int16:
			case TypeCode.UInt16:
			case TypeCode.Int32:
				valueType = CSAValueType.Integer;
				break;
			case TypeCode.UInt32:
				valueType = CSAValueType.ULong;
				break;
			case TypeCode.Single:
			case TypeCode.Double:
				valueType = CSAValueType.Double;
				break;
			case TypeCode.String:
				valueType = CSAValueType.ByteString;
				break;
		}

		return valueType;
	}

	internal static int GetTagValueAsInt(TagValue tagValue, int index, short* error)
	{
		// TagValueToPsiValue sets the quality error first, and a non-zero index error from
		// ValidateIndex then replaces it. With no index error the quality error stays, so a
		// bad-quality value is still read and returned alongside its error.
		IPSIValue value = TagValueToPsiValue(tagValue, error);
		int result = 0;

		short indexError = ValidateIndex(value, index);
		if (indexError == 0)
		{
			// With a null value the result stays 0, and error already holds either the
			// quality-derived code or 256.
			if (value != null)
				result = value.GetAsInt32(index);
		}
		else if (error != null)
		{
			*error = indexError;
		}

		return result;
	}

	/// <summary>
	/// Follows the same order as GetTagValueAsInt: quality error first, then an overriding index
	/// error, with 0u returned when no value is read.
	/// </summary>
	internal static uint GetTagValueAsUInt(TagValue tagValue, int index, short* error)
	{
		IPSIValue value = TagValueToPsiValue(tagValue, error);
		uint result = 0u;

		short indexError = ValidateIndex(value, index);
		if (indexError == 0)
		{
			if (value != null)
				result = value.GetAsUInt32(index);
		}
		else if (error != null)
		{
			*error = indexError;
		}

		return result;
	}

	/// <summary>
	/// Same sequence again, returning 0.0 when the value is null or the index is rejected.
	/// </summary>
	internal static double GetTagValueAsDouble(TagValue tagValue, int index, short* error)
	{
		IPSIValue value = TagValueToPsiValue(tagValue, error);
		double result = 0d;

		short indexError = ValidateIndex(value, index);
		if (indexError == 0)
		{
			if (value != null)
				result = value.GetAsDouble(index);
		}
		else if (error != null)
		{
			*error = indexError;
		}

		return result;
	}

	/// <summary>
	/// Writes a value into a character buffer. Booleans are written as "1" or "0",
	/// other values in regional or invariant format.
	/// </summary>
	internal static void WriteValueAsString(IPSIValue psiValue, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		// When psiValue is null, or its string form is null, CopyStringToBuffer is never called
		// and the buffer keeps whatever it held before.
		string text = null;

		if (psiValue != null)
		{
			// Booleans become 1 or 0 whatever bRegionalFormat says, so true never appears as a
			// word.
			if (psiValue.GetTypeCode() == TypeCode.Boolean)
			{
				text = psiValue.GetAsBoolean(index) ? "1" : "0";
			}
			else if (bRegionalFormat != 0)
			{
				// A non-zero bRegionalFormat uses the GetAsString overload without a culture. Zero
				// uses the invariant culture, which writes 1.5 with a dot as the decimal separator
				// in every locale.
				text = psiValue.GetAsString(index);
			}
			else
			{
				text = psiValue.GetAsString(index, CultureInfo.InvariantCulture);
			}
		}

		if (text != null)
			CopyStringToBuffer(text, pBuffer, nBufSize);
	}

	#endregion
}
