using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Transport;

using CsaApi;

[assembly: InternalsVisibleTo("MixedMode.Tests")]

/// <summary>
/// The other half of the entry points: the module's instances, the managed (expression) subscriptions and the helpers.
/// </summary>
internal static unsafe partial class CsaExports
{
	private static CsaToPsiBridge csaToPsiInstance;

	// The value cache needs no PSI client, so it exists from the start.
	private static readonly CSATagValueCache tagValueCacheInstance = new CSATagValueCache();

	// The instances the exports use.
	private static CsaToPsiBridge activeCsaToPsi => csaToPsiInstance;

	private static CSATagValueCache activeTagValueCache => tagValueCacheInstance;

	// Managed subscriptions by expression and options; Used is cleared by each garbage collection.
	private static readonly Dictionary<string, ManagedSubscription> managedSubscriptions = new Dictionary<string, ManagedSubscription>();

	private sealed class ManagedSubscription
	{
		public int Handle;
		public bool Used;
	}

	private static void SignalNormalExit()
	{
		ManagedSubsGarbageCollect(1);
		csaToPsiInstance?.Shutdown();
	}

	private static void ResetStats()
	{
		csaToPsiInstance?.ResetStats();
	}

	/// <summary>0 for a good or uncertain quality, else the error of the bad quality.</summary>
	internal static short QualityToError(Quality quality)
	{
		if (((ushort)quality & 0xC0) != 0)
			return 0;

		switch (quality)
		{
			case Quality.BadNotConnected:
				return ToErrorCode(OperationStatus.DisconnectedError);
			case Quality.BadConfigurationError:
				return ToErrorCode(OperationStatus.InvalidConfigurationError);
			default:
				return ToErrorCode(OperationStatus.Failed);
		}
	}

	/// <summary>0 when index reads the value (0 for a scalar, an element for an array), else the invalid index error.</summary>
	internal static short ValidateIndex(IPSIValue value, int index)
	{
		if (value == null)
			return 0;

		int length = value.IsArray ? ((Array)value.ObjectValue).Length : 1;
		return index >= 0 && index < length ? (short)0 : ToErrorCode(OperationStatus.InvalidIndex);
	}

	/// <summary>Copies text as a null-terminated ANSI string, cut to the buffer's size.</summary>
	internal static void CopyStringToBuffer(string text, sbyte* pBuffer, int nBufSize)
	{
		if (pBuffer == null || nBufSize <= 0)
			return;

		byte[] bytes = Encoding.Default.GetBytes(text);
		int length = Math.Min(bytes.Length, nBufSize - 1);
		Marshal.Copy(bytes, 0, (IntPtr)pBuffer, length);
		pBuffer[length] = 0;
	}

	/// <summary>Writes a value (or an element) as text; returns the quality or index error (the buffer is left on either).</summary>
	internal static short WriteTagValueAsString(TagValue tagValue, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		short error = 0;
		IPSIValue value = TagValueToPsiValue(tagValue, &error);
		short indexError = ValidateIndex(value, index);
		if (indexError != 0)
			return indexError;

		WriteValueAsString(value, index, pBuffer, nBufSize, bRegionalFormat);
		return error;
	}

	/// <summary>Reads a value as a number; a text that is no number, or a number out of the type's range, gives the value error and 0.</summary>
	internal static T ReadAsNumber<T>(Func<T> read, short* error)
	{
		try
		{
			return read();
		}
		catch (Exception e) when (e is FormatException || e is OverflowException)
		{
			if (error != null)
				*error = ToErrorCode(OperationStatus.ValueError);
			return default(T);
		}
	}

	/// <summary>A timestamp as a UTC file time, 0 for none.</summary>
	internal static long ToFileTime(Timestamp timestamp)
	{
		return timestamp.Time.Year < 1601 ? 0L : timestamp.Time.ToFileTimeUtc();
	}

	private static string ManagedSubscriptionKey(sbyte* expression, uint pollTime, double deadband, short scaleModeNumber, byte bLightweight)
	{
		return ReadAnsiString(expression) + "|" + pollTime + "|" + deadband + "|" + scaleModeNumber + "|" + bLightweight;
	}

	/// <summary>
	/// Subscribes for an expression once; later calls with the same expression and options get the same handle.
	/// Waits up to timeout milliseconds for the first value.
	/// </summary>
	private static int ManagedSubscribe(sbyte* expression, sbyte* cluster, sbyte* tag, sbyte* element, uint pollTime, double deadband,
		short scaleModeNumber, byte writeLocal, byte bLightweight, uint timeout, short* error)
	{
		if (activeCsaToPsi == null)
		{
			if (error != null)
				*error = ErrorNotInitialized;
			return -1;
		}

		string key = ManagedSubscriptionKey(expression, pollTime, deadband, scaleModeNumber, bLightweight);
		lock (managedSubscriptions)
		{
			if (managedSubscriptions.TryGetValue(key, out ManagedSubscription existing))
			{
				existing.Used = true;
				if (error != null)
					*error = 0;
				return existing.Handle;
			}
		}

		short subscribeError = 0;
		int handle = activeCsaToPsi.Subscribe(cluster, tag, element, pollTime, deadband, (ScaleMode)scaleModeNumber, &subscribeError,
			0, writeLocal, 0, bLightweight, 0);
		if (error != null)
			*error = subscribeError;
		if (handle == -1)
			return -1;

		Stopwatch waited = Stopwatch.StartNew();
		while (activeCsaToPsi.SubscriptionGetValueQualityAsError(handle) != 0 && waited.ElapsedMilliseconds < timeout)
			Thread.Sleep(10);

		lock (managedSubscriptions)
			managedSubscriptions[key] = new ManagedSubscription { Handle = handle, Used = true };
		return handle;
	}

	private static int LookupManagedSubscriptionHandle(sbyte* expression, uint pollTime, double deadband, short scaleModeNumber, byte bLightweight)
	{
		string key = ManagedSubscriptionKey(expression, pollTime, deadband, scaleModeNumber, bLightweight);
		lock (managedSubscriptions)
		{
			if (!managedSubscriptions.TryGetValue(key, out ManagedSubscription subscription))
				return -1;

			subscription.Used = true;
			return subscription.Handle;
		}
	}

	/// <summary>Ends the managed subscriptions unused since the last collection (all of them when exiting).</summary>
	private static void ManagedSubsGarbageCollect(byte isExiting)
	{
		List<int> ended = new List<int>();
		lock (managedSubscriptions)
		{
			foreach (KeyValuePair<string, ManagedSubscription> entry in new List<KeyValuePair<string, ManagedSubscription>>(managedSubscriptions))
			{
				if (isExiting != 0 || !entry.Value.Used)
				{
					managedSubscriptions.Remove(entry.Key);
					ended.Add(entry.Value.Handle);
				}
				else
				{
					entry.Value.Used = false;
				}
			}
		}

		foreach (int handle in ended)
			activeCsaToPsi?.Unsubscribe(handle);
	}

	internal static short AddClusterSession(CsaToPsiBridge csaToPsi, sbyte* sClusterName, ISession session, ClusterServiceType type)
	{
		return csaToPsi.ClusterAddSession(ReadAnsiString(sClusterName), session, type);
	}
}
