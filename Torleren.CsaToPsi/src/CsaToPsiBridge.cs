/*
 * Maps the handle-based CSA tag calls onto the PSI client. Tags are looked up or created by name,
 * and resolved tags and subscriptions are kept in dictionaries keyed by integer handles that come
 * from one counter. Cluster names map to ClusterProxy objects registered with the client. Remote
 * tags are RemoteTag wrappers around a RemoteTagProxy, while local (variable) tags come from the
 * constructor's definitions and are served from their own value without the client. A subscription
 * reads its value from its remote proxy, its local tag or its constant, and CsaExports converts
 * that value to numbers, text and file times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

using CsaApi;

/// <summary>
/// A tag on an IO server, reached through the PSI client.
/// </summary>
internal sealed class RemoteTag : BaseTag
{
	public RemoteTag(RemoteTagProxy proxy)
		: base(proxy.TagReference, null)
	{
		Proxy = proxy;
	}

	/// <summary>
	/// Every subscription to this tag attaches to this same proxy, which is how
	/// TagGetCachedProperty finds the subscriptions of a tag.
	/// </summary>
	public RemoteTagProxy Proxy { get; }
}

/// <summary>
/// The CSA tag API on top of the PSI client: clusters, tags resolved by handle, subscriptions by handle, local
/// (variable) tags and the licensed point count.
/// </summary>
internal sealed unsafe class CsaToPsiBridge
{
	/// <summary>
	/// Queue the remote subscription proxies run on; the client and the tag and cluster proxies use
	/// clientTaskQueue instead.
	/// </summary>
	private readonly ITaskQueue csaTaskQueue;
	private readonly ITaskQueue clientTaskQueue;
	private readonly ClientBase client;
	private readonly bool regionalNumbersFormat;
	private readonly LicensedTags licensedTags = new LicensedTags();
	private readonly List<LocalTag> localTags = new List<LocalTag>();
	/// <summary>
	/// Every tag by name, case-insensitive: local tags under their bare tag name, remote tags under
	/// reference.ToString(). lock(tags) also guards aliases.
	/// </summary>
	private readonly Dictionary<string, ITag> tags = new Dictionary<string, ITag>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Equipment.item names added by TagsAdd, each pointing at a cluster and tag reference.
	/// </summary>
	private readonly Dictionary<string, TagReference> aliases = new Dictionary<string, TagReference>(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, ClusterProxy> clusters = new Dictionary<string, ClusterProxy>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Names of the enabled clusters, guarded by lock(clusters), so enabling or disabling twice
	/// does the work only once.
	/// </summary>
	private readonly HashSet<string> enabledClusters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// resolvedTags and subscriptions both draw their handles from lastHandle, which starts at 1.
	/// </summary>
	private readonly Dictionary<int, ITag> resolvedTags = new Dictionary<int, ITag>();
	private readonly Dictionary<int, Subscription> subscriptions = new Dictionary<int, Subscription>();
	private int lastHandle;
	/// <summary>
	/// Incremented in Add and zeroed by ResetStats, both under lock(subscriptions).
	/// </summary>
	private long subscribeCount;

	private sealed class Subscription
	{
		public TagReference Reference;
		public string Element;
		public ScaleMode Mode;
		public bool IsConstant;
		public bool NoUpdateForDuplicates;
		public RemoteSubscriptionProxy Remote;
		public LocalTag Local;
		public TagValue Constant;
		/// <summary>
		/// Text of the value, quality and optionally the timestamp at the last
		/// SubscriptionHasValueChanged call; null until the first call.
		/// </summary>
		public string LastSeen;

		/// <summary>
		/// A remote subscription gives the proxy's latest value, a local one follows its local tag,
		/// and a constant never changes.
		/// </summary>
		public TagValue Value => Remote != null ? Remote.Value : Local != null ? Local.Value : Constant;
	}

	public CsaToPsiBridge(ITaskQueue csaTaskQueue, ITaskManager psiClientTaskManager, DelayedEnqueueManager delayedEnqueueManager,
		List<LocalTagDefinition> localTagDefs, byte bRegionalNumbersFormat)
	{
		this.csaTaskQueue = csaTaskQueue;
		clientTaskQueue = psiClientTaskManager.CreateQueue("CSAToPSI Client");
		client = new ClientBase(clientTaskQueue, delayedEnqueueManager, false);
		regionalNumbersFormat = bRegionalNumbersFormat != 0;

		// A null definition list gives no local tags. Each definition becomes a tag registered
		// under its bare name and counted for licensing by CsaExports.RegisterLocalTag.
		foreach (LocalTagDefinition definition in localTagDefs ?? new List<LocalTagDefinition>())
		{
			LocalTag localTag = new LocalTag(definition);
			localTags.Add(localTag);
			tags[localTag.Reference.Tag] = localTag;
			CsaExports.RegisterLocalTag(licensedTags, localTag);
		}
	}

	/// <summary>Subscriptions made since the last statistics reset.</summary>
	public long SubscribeCount => subscribeCount;

	/// <summary>
	/// A null pointer and an empty string both become null, which every caller treats as a missing
	/// name.
	/// </summary>
	private static string Read(sbyte* text)
	{
		string value = text == null ? null : CsaExports.ReadAnsiString(text);
		return string.IsNullOrEmpty(value) ? null : value;
	}

	private static short Error(OperationStatus status) => CsaExports.ToErrorCode(status);

	private static void SetError(short* error, short value)
	{
		if (error != null)
			*error = value;
	}

	private int NextHandle() => ++lastHandle;

	#region Tags

	/// <summary>The tag: a local tag by name, else the remote tag, made when create is set.</summary>
	public ITag GetTag(TagReference reference, bool create)
	{
		lock (tags)
		{
			// Aliases and local tags are matched only for a reference without a cluster; with a
			// cluster, the name goes straight to the remote lookup. An alias is replaced by its
			// target before the local lookup, so an alias can also lead to a local tag.
			if (reference.Cluster == null && aliases.TryGetValue(reference.Tag, out TagReference aliased))
				reference = aliased;

			if (reference.Cluster == null && tags.TryGetValue(reference.Tag, out ITag local) && local is LocalTag)
				return local;

			// With create false, an unknown tag gives null, which callers such as
			// TagGetCachedProperty turn into an error.
			if (tags.TryGetValue(reference.ToString(), out ITag tag) || !create)
				return tag;

			// A remote tag is created once per reference string and reused by later resolves and
			// subscriptions.
			tag = new RemoteTag(new RemoteTagProxy(clientTaskQueue, reference, client));
			tags.Add(reference.ToString(), tag);
			return tag;
		}
	}

	public short TagsAdd(sbyte** sTagNames, sbyte** sClusterNames, sbyte** sEquipments, sbyte** sItems, int count)
	{
		// Processes entries in order and stops at the first missing tag name with a syntax error;
		// tags added before it stay. The cluster, equipment and item arrays may each be null.
		for (int i = 0; i < count; i++)
		{
			string tagName = Read(sTagNames[i]);
			if (tagName == null)
				return Error(OperationStatus.SyntaxError);

			TagReference reference = new TagReference(sClusterNames == null ? null : Read(sClusterNames[i]), tagName);
			GetTag(reference, true);

			string equipment = sEquipments == null ? null : Read(sEquipments[i]);
			string item = sItems == null ? null : Read(sItems[i]);
			// An alias needs both equipment and item, and a repeated pair points at the last
			// reference given.
			if (equipment != null && item != null)
			{
				lock (tags)
					aliases[equipment + "." + item] = reference;
			}
		}

		return 0;
	}

	public int Resolve(sbyte* sCluster, sbyte* sTag, short* error)
	{
		string tagName = Read(sTag);
		if (tagName == null)
		{
			SetError(error, Error(OperationStatus.SyntaxError));
			return -1;
		}

		ITag tag = GetTag(new TagReference(Read(sCluster), tagName), true);
		// Each call gets a new handle even for the same tag, and each handle needs its own
		// Unresolve.
		tag.Resolve();
		lock (resolvedTags)
		{
			int handle = NextHandle();
			resolvedTags.Add(handle, tag);
			SetError(error, 0);
			return handle;
		}
	}

	public short Unresolve(int hTag)
	{
		ITag tag;
		lock (resolvedTags)
		{
			if (!resolvedTags.TryGetValue(hTag, out tag))
				return Error(OperationStatus.ValueError);
			// The handle is removed under the lock, but the tag is unresolved outside it. An
			// unknown or already freed handle gives the value error.
			resolvedTags.Remove(hTag);
		}

		tag.Unresolve();
		return 0;
	}

	/// <summary>Reads a tag's cached property ("Value": the local value or the latest subscribed value) into a value object.</summary>
	public short TagGetCachedProperty(sbyte* sClusterName, sbyte* sTagName, sbyte* sPropName, int hVal)
	{
		string tagName = Read(sTagName);
		// Looks the tag up without creating it: a tag never added, resolved or subscribed gives
		// the configuration error.
		ITag tag = tagName == null ? null : GetTag(new TagReference(Read(sClusterName), tagName), false);
		if (tag == null)
			return Error(OperationStatus.InvalidConfigurationError);

		if (!string.Equals(Read(sPropName), "Value", StringComparison.OrdinalIgnoreCase))
			return Error(OperationStatus.NotSupportedError);

		TagValue value;
		if (tag is LocalTag localTag)
		{
			value = localTag.Value;
		}
		else
		{
			lock (subscriptions)
			{
				// A remote tag has no value of its own here. Among the subscriptions attached to
				// its proxy, the one with the newest timestamp supplies the value; with none, the
				// wrong-state error is returned.
				Subscription latest = subscriptions.Values.Where(s => s.Remote != null && s.Remote.Tag == ((RemoteTag)tag).Proxy)
					.OrderByDescending(s => s.Value.Timestamp.Time).FirstOrDefault();
				if (latest == null)
					return Error(OperationStatus.WrongState);
				value = latest.Value;
			}
		}

		// SetValue returns the value cache's bad-handle error when hVal was never allocated or has
		// been freed.
		return CsaExports.GetTagValueCache().SetValue(hVal, value);
	}

	#endregion

	#region Subscriptions

	/// <summary>
	/// Only a missing tag name fails, with -1. Otherwise the tag is created if needed and a handle
	/// is returned without waiting for any value from the server.
	/// </summary>
	public int Subscribe(sbyte* sClusterName, sbyte* sTagName, sbyte* sElementName, uint pollTime, double dDeadband, ScaleMode mode, short* error,
		byte mustCount, byte writeLocal, byte bRoundToFormat, byte bLightweight, byte bNoUpdateForDuplicateValues)
	{
		string tagName = Read(sTagName);
		if (tagName == null)
		{
			SetError(error, Error(OperationStatus.SyntaxError));
			return -1;
		}

		TagReference reference = new TagReference(Read(sClusterName), tagName);
		ITag tag = GetTag(reference, true);
		Subscription subscription = new Subscription
		{
			Reference = tag.Reference,
			Element = Read(sElementName) ?? string.Empty,
			Mode = mode,
			NoUpdateForDuplicates = bNoUpdateForDuplicateValues != 0
		};

		if (tag is LocalTag localTag)
		{
			subscription.Local = localTag;
		}
		else
		{
			// Poll time and deadband go to the server as the send-interval and send-deadband
			// attributes.
			List<PSIAttribute> options = new List<PSIAttribute>
			{
				new PSIAttribute(AttributeId.ValueSendInterval, PSIValue.Create(pollTime), true),
				new PSIAttribute(AttributeId.ValueSendDeadband, PSIValue.Create(dDeadband), true)
			};
			RemoteTagProxy proxy = ((RemoteTag)tag).Proxy;
			subscription.Remote = new RemoteSubscriptionProxy(csaTaskQueue, proxy, tag.Reference, subscription.Element, options);
			// The proxy keeps this subscription until Remove detaches it.
			proxy.AddSubscription(subscription.Remote);
		}

		// Counted points are the tag's array size for an array data type, else 1; for example, a
		// 10-element array adds 10, and a tag with no known data type adds 1.
		if (mustCount != 0)
		{
			TypeDescriptor dataType = ((BaseTag)tag).DataType;
			licensedTags.Add(tag.Reference, dataType != null && dataType.IsArray ? dataType.ArraySize : 1);
		}

		SetError(error, 0);
		return Add(subscription);
	}

	private int Add(Subscription subscription)
	{
		lock (subscriptions)
		{
			subscribeCount++;
			int handle = NextHandle();
			subscriptions.Add(handle, subscription);
			return handle;
		}
	}

	/// <summary>A subscription to a fixed value: a number when the text is one (in the regional or invariant format), else the text.</summary>
	public int SubscribeConstant(sbyte* sValue, short* error)
	{
		// Example: "1,5" parses to 1.5 under a culture that uses a comma as the decimal separator.
		// With the invariant culture, NumberStyles.Float does not allow the comma, so the constant
		// stays the text "1,5".
		string text = CsaExports.ReadAnsiString(sValue) ?? string.Empty;
		CultureInfo culture = regionalNumbersFormat ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
		IPSIValue value = double.TryParse(text, NumberStyles.Float, culture, out double number) ? PSIValue.Create(number) : PSIValue.Create(text);
		SetError(error, 0);
		// A constant has no Reference, so SubscriptionGetTag writes an empty name for it.
		return Add(new Subscription
		{
			IsConstant = true,
			Element = string.Empty,
			Constant = new TagValue(value, Quality.GoodGeneral, new Timestamp(DateTime.UtcNow))
		});
	}

	private bool TryGet(int hSubs, out Subscription subscription)
	{
		lock (subscriptions)
			return subscriptions.TryGetValue(hSubs, out subscription);
	}

	private short Remove(int hSubs, bool constant)
	{
		Subscription subscription;
		lock (subscriptions)
		{
			// The constant flag must match the call: Unsubscribe on a constant handle, or
			// UnsubscribeConstant on a tag subscription, gives the value error and leaves the
			// subscription in place.
			if (!subscriptions.TryGetValue(hSubs, out subscription) || subscription.IsConstant != constant)
				return Error(OperationStatus.ValueError);
			subscriptions.Remove(hSubs);
		}

		// Detached outside the lock; local and constant subscriptions need no cleanup.
		subscription.Remote?.Tag.RemoveSubscription(subscription.Remote);
		return 0;
	}

	public short Unsubscribe(int hSubs) => Remove(hSubs, false);

	public short UnsubscribeConstant(int hSubs) => Remove(hSubs, true);

	/// <summary>1 when the value differs from the one seen at the last call (the timestamp too, unless duplicates are ignored).</summary>
	public byte SubscriptionHasValueChanged(int hSubs)
	{
		// An unknown handle reads as unchanged rather than as an error.
		if (!TryGet(hSubs, out Subscription subscription))
			return 0;

		TagValue value = subscription.Value;
		// Example: with duplicates ignored, a new sample with the same value and quality gives the
		// same text and returns 0; otherwise its newer ticks make the text differ and it returns
		// 1. The first call returns 1 because LastSeen starts as null.
		string seen = value.Value + "|" + value.Quality + (subscription.NoUpdateForDuplicates ? string.Empty : "|" + value.Timestamp.Time.Ticks);
		lock (subscription)
		{
			if (seen == subscription.LastSeen)
				return 0;
			subscription.LastSeen = seen;
			return 1;
		}
	}

	public short SubscriptionGetValueProperties(int hSubs, int index, CSAValueType* pValueType, ulong* pQuality,
		ulong* pTimestamp, ulong* pValueTimestamp, ulong* pQualityTimestamp)
	{
		if (!TryGet(hSubs, out Subscription subscription))
			return Error(OperationStatus.ValueError);

		TagValue value = subscription.Value;
		// The index is checked before anything is written, so on an index error every pointer is
		// left untouched; null pointers are skipped.
		short indexError = CsaExports.ValidateIndex(value.Value, index);
		if (indexError != 0)
			return indexError;

		ulong time = (ulong)CsaExports.ToFileTime(value.Timestamp);
		if (pValueType != null)
			*pValueType = CsaExports.GetCsaValueType(value);
		if (pQuality != null)
			*pQuality = (ulong)value.Quality;
		if (pTimestamp != null)
			*pTimestamp = time;
		if (pValueTimestamp != null)
			*pValueTimestamp = time;
		if (pQualityTimestamp != null)
			*pQualityTimestamp = time;
		return 0;
	}

	public short SubscriptionGetValueQuality(int hSubs, CtQuality* pQuality)
	{
		if (!TryGet(hSubs, out Subscription subscription))
			return Error(OperationStatus.ValueError);

		pQuality->Quality = (ulong)subscription.Value.Quality;
		return 0;
	}

	public short SubscriptionGetValueQualityAsString(CtQuality* pQuality, sbyte* pszBuffer, int nSize)
	{
		// Only the low 16 bits of the quality word are named, and a value that is not a defined
		// Quality comes out as its number.
		CsaExports.CopyStringToBuffer(((Quality)(ushort)pQuality->Quality).ToString(), pszBuffer, nSize);
		return 0;
	}

	public short SubscriptionGetValueQualityAsError(int hSubs)
	{
		if (!TryGet(hSubs, out Subscription subscription))
			return Error(OperationStatus.ValueError);

		short error = 0;
		// The converted value is discarded and only the quality error is kept; ManagedSubscribe
		// polls this until it is 0.
		CsaExports.TagValueToPsiValue(subscription.Value, &error);
		return error;
	}

	private long GetTime(int hSubs, short* error)
	{
		if (!TryGet(hSubs, out Subscription subscription))
		{
			// An unknown handle gives the value error and a file time of 0.
			SetError(error, Error(OperationStatus.ValueError));
			return 0L;
		}

		SetError(error, 0);
		return CsaExports.ToFileTime(subscription.Value.Timestamp);
	}

	// A PSI value has one time: the value, quality and overall timestamps are the same.
	public long SubscriptionGetTimestamp(int hSubs, short* error) => GetTime(hSubs, error);

	public long SubscriptionGetQualityTimestamp(int hSubs, short* error) => GetTime(hSubs, error);

	public long SubscriptionGetValueTimestamp(int hSubs, short* error) => GetTime(hSubs, error);

	public short SubscriptionGetValueAsString(int hSubs, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (!TryGet(hSubs, out Subscription subscription))
			return Error(OperationStatus.ValueError);

		return CsaExports.WriteTagValueAsString(subscription.Value, index, pBuffer, nBufSize, bRegionalFormat);
	}

	public int SubscriptionGetValueAsInt(int hSubs, int index, short* error)
	{
		if (!TryGet(hSubs, out Subscription subscription))
		{
			SetError(error, Error(OperationStatus.ValueError));
			return 0;
		}

		// Same conversion as the value cache: a non-numeric text or an out-of-range number becomes
		// the value error and 0.
		return CsaExports.ReadAsNumber(() => CsaExports.GetTagValueAsInt(subscription.Value, index, error), error);
	}

	public uint SubscriptionGetValueAsULong(int hSubs, int index, short* error)
	{
		if (!TryGet(hSubs, out Subscription subscription))
		{
			SetError(error, Error(OperationStatus.ValueError));
			return 0u;
		}

		return CsaExports.ReadAsNumber(() => CsaExports.GetTagValueAsUInt(subscription.Value, index, error), error);
	}

	public double SubscriptionGetValueAsDouble(int hSubs, int index, short* error)
	{
		if (!TryGet(hSubs, out Subscription subscription))
		{
			SetError(error, Error(OperationStatus.ValueError));
			return 0d;
		}

		return CsaExports.ReadAsNumber(() => CsaExports.GetTagValueAsDouble(subscription.Value, index, error), error);
	}

	public short SubscriptionGetTag(int hSubs, sbyte* pBuffer, int nBufSize, SubGetTagMode mode)
	{
		if (!TryGet(hSubs, out Subscription subscription))
			return Error(OperationStatus.ValueError);

		string text = subscription.Reference == null ? string.Empty
			: mode == SubGetTagMode.ClusterAndTag ? subscription.Reference.ToString() : subscription.Reference.Tag;
		CsaExports.CopyStringToBuffer(text, pBuffer, nBufSize);
		return 0;
	}

	public short SubscriptionGetElement(int hSubs, sbyte* pBuffer, int nBufSize)
	{
		if (!TryGet(hSubs, out Subscription subscription))
			return Error(OperationStatus.ValueError);

		CsaExports.CopyStringToBuffer(subscription.Element, pBuffer, nBufSize);
		return 0;
	}

	#endregion

	#region Clusters

	public short ClusterAdd(sbyte* sClusterName)
	{
		string name = Read(sClusterName);
		if (name == null)
			return Error(OperationStatus.SyntaxError);

		lock (clusters)
		{
			// Adding an existing name does nothing and still returns 0. A new name is registered
			// with the client both as a cluster name and as a proxy.
			if (!clusters.ContainsKey(name))
			{
				ClusterProxy cluster = new ClusterProxy(client, clientTaskQueue, name);
				client.AddCluster(name);
				client.AddClusterProxy(cluster);
				clusters.Add(name, cluster);
			}
		}

		return 0;
	}

	private ClusterProxy FindCluster(string name)
	{
		lock (clusters)
			return name != null && clusters.TryGetValue(name, out ClusterProxy cluster) ? cluster : null;
	}

	public short ClusterEnable(sbyte* sClusterName)
	{
		ClusterProxy cluster = FindCluster(Read(sClusterName));
		if (cluster == null)
			return Error(OperationStatus.InvalidClusterError);

		lock (clusters)
		{
			// Only the first enable reaches the client; a repeat returns 0 at once.
			if (!enabledClusters.Add(cluster.Name))
				return 0;
		}

		client.ClusterEnable(cluster.Name);
		return 0;
	}

	public short ClusterDisable(sbyte* sClusterName)
	{
		ClusterProxy cluster = FindCluster(Read(sClusterName));
		if (cluster == null)
			return Error(OperationStatus.InvalidClusterError);

		lock (clusters)
		{
			// Disabling a cluster that is not enabled does nothing. Otherwise each of its sessions
			// gets a Stop task enqueued rather than run here.
			if (!enabledClusters.Remove(cluster.Name))
				return 0;
		}

		foreach (SessionProxy session in cluster.Sessions)
			session.Session.Stop().Enqueue();
		return 0;
	}

	/// <summary>1 for an enabled cluster, else 0.</summary>
	public short ClusterStatus(sbyte* sClusterName)
	{
		string name = Read(sClusterName);
		// An unknown or missing name reads as disabled.
		lock (clusters)
			return name != null && enabledClusters.Contains(name) ? (short)1 : (short)0;
	}

	public short ClusterAddSession(string clusterName, ISession session, ClusterServiceType type)
	{
		ClusterProxy cluster = FindCluster(clusterName);
		if (cluster == null)
			return Error(OperationStatus.InvalidClusterError);

		// This process is the client of every server kind of the cluster.
		cluster.AddSession(session, SessionServiceType.Client);
		return 0;
	}

	#endregion

	#region Licensing, statistics, shutdown

	public int GetPointCount() => licensedTags.Count;

	public void AddRemoteClientComponentPoint(LICENSED_POINT licPoint)
	{
		// A point without a tag name is dropped without an error.
		string tagName = Read(licPoint.szTag);
		if (tagName != null)
			licensedTags.Add(new TagReference(Read(licPoint.szCluster), tagName), licPoint.nElements);
	}

	public void ResetStats()
	{
		lock (subscriptions)
			subscribeCount = 0;
	}

	public void Shutdown()
	{
		// Only the PSI client is shut down; the handle dictionaries are left as they are.
		client.Shutdown(ClientShutdownMode.Graceful);
	}

	#endregion

	#region Variable tag browse

	// The browse covers the local (variable) tags; the session handle is the record number.
	public short VarTagBrowseNumRecords(int sessionHandle, int* result)
	{
		*result = localTags.Count;
		return 0;
	}

	/// <summary>A field (TAG, CLUSTER, TYPE, ARRAYSIZE, VALUE) of the local tag at the record number.</summary>
	public short VarTagBrowseGetField(int sessionHandle, sbyte* fieldName, sbyte* fieldValue, short fieldValueBufSize, byte bRegionalFormat)
	{
		// sessionHandle is a zero-based index into the local tags, in the order the constructor
		// added them.
		if (sessionHandle < 0 || sessionHandle >= localTags.Count)
			return Error(OperationStatus.InvalidIndex);

		LocalTag localTag = localTags[sessionHandle];
		// Field names match case-insensitively, and a missing name falls through to the
		// not-supported error.
		switch ((Read(fieldName) ?? string.Empty).ToUpperInvariant())
		{
			case "TAG":
				CsaExports.CopyStringToBuffer(localTag.Reference.Tag, fieldValue, fieldValueBufSize);
				return 0;
			case "CLUSTER":
				// Local tags have no cluster, so this field is always empty text.
				CsaExports.CopyStringToBuffer(string.Empty, fieldValue, fieldValueBufSize);
				return 0;
			case "TYPE":
				CsaExports.CopyStringToBuffer(localTag.DataType == null ? string.Empty : localTag.DataType.Type.ToString(), fieldValue, fieldValueBufSize);
				return 0;
			case "ARRAYSIZE":
				CsaExports.CopyStringToBuffer(localTag.DataType == null ? "0" : localTag.DataType.ArraySize.ToString(CultureInfo.InvariantCulture), fieldValue, fieldValueBufSize);
				return 0;
			case "VALUE":
				// Index 0 passes ValidateIndex for a scalar or a non-empty array; an empty array
				// value gives the invalid-index error.
				return CsaExports.WriteTagValueAsString(localTag.Value, 0, fieldValue, fieldValueBufSize, bRegionalFormat);
			default:
				return Error(OperationStatus.NotSupportedError);
		}
	}

	#endregion
}
