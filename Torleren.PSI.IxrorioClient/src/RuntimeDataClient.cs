/*
 * Connects a PSI client and exposes its tags as model data items. Tag names are resolved against
 * the item's context, reads and writes go through the helper on the task queue, and PSI tag values
 * are converted to value-timestamp-quality records. Subscriptions follow an order keyed by item
 * Id: SubscribeAsync creates a proxy in subscriptionDictionary, Attach hooks one change handler
 * into valueChangedHandlers and starts server updates, Detach unhooks that handler, and
 * UnsubscribeAsync removes the proxy from its tag. Dispose tears down every remaining proxy and
 * then disposes the PSI client, which this class owns from construction on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;
using Torleren.PSI.IxrorioClient.Helper;
using Microsoft.Extensions.Logging;
using IXRORIO.Model;
using IXRORIO.Provider;
using MELTALIX.OPC.DaServer;
using MELTALIX.OPC.DaServer.ExternalInterfaces;
using MELTALIX.OPC.DaServer.Interfaces;
using ValueType = IXRORIO.Model.ValueType;
using Quality = IXRORIO.Model.Quality;

namespace Torleren.PSI.IxrorioClient
{
	public sealed class RuntimeDataClient: IRuntimeDataClient, IDisposable
  {
    private readonly IPsiClient            psiClient;
    private readonly ITaskQueue            taskQueue;
    private readonly IPsiClientHelper      psiClientHelper;
    private readonly ILogger<RuntimeDataClient> logger;

    private readonly string className;
    /// <summary>
    /// Holds one subscription proxy per item Id. SubscribeAsync adds entries; UnsubscribeAsync or
    /// Dispose removes them. Attach and Detach only act on Ids present here.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, RemoteSubscriptionProxy> subscriptionDictionary =
      new ConcurrentDictionary<ulong, RemoteSubscriptionProxy>();
    /// <summary>
    /// Holds the exact delegate that Attach added to each proxy's ValueChanged event, because the
    /// same instance is needed to unhook it in Detach and Dispose. An entry here also stops Attach
    /// from hooking a second handler for the same Id.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, ValueChangedEventHandler> valueChangedHandlers =
      new ConcurrentDictionary<ulong, ValueChangedEventHandler>();
    /// <summary>
    /// CreateVtq uses this only to derive the quality of a tag value.
    /// </summary>
    private readonly IPsiOpcConverter      psiOpcConverter = new PsiOpcConverter();

    /// <summary>
    /// When raised from Attach, the sender is the ISubscription whose value changed, not this
    /// client.
    /// </summary>
    public delegate void DataSourceTagChangedHandler(
      object sender, DataSourceTagChangedEvent eventArgs);

    /// <summary>
    /// Set on the first Dispose so that later calls return at once.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Starts the connection and blocks for up to connectWaitTimeout milliseconds, following
    /// Task.Wait, so -1 waits forever. A timeout is not an error: the constructor returns and the
    /// client may still be connecting. Only an exception from the connect task ends construction.
    /// </summary>
    public RuntimeDataClient(IPsiClient psiClient,
                             IPsiClientHelper psiClientHelper,
                             ITaskQueue taskQueue,
                             ILogger<RuntimeDataClient> logger,
                             Int32 connectWaitTimeout)
    {
      this.className = GetType().Name;
      this.psiClient = psiClient ??
        throw new ArgumentNullException(nameof(psiClient));
      this.psiClientHelper = psiClientHelper ?? 
        throw new ArgumentNullException(nameof(psiClientHelper));
      this.taskQueue = taskQueue ?? 
        throw new ArgumentNullException(nameof(taskQueue));
      this.logger = logger ?? 
        throw new ArgumentNullException(nameof(logger));
      logger.LogInformation("Creating data connection");

      try
      {
        psiClient.ConnectAsync(true, null).Wait(connectWaitTimeout);
      }
      catch (Exception)
      {
        // On failure no instance reaches the caller, so the client is disposed here before the
        // exception is rethrown.
        psiClient.Dispose();
        throw;
      }
    }

    public IPsiClient PsiClient => psiClient;

    /// <summary>
    /// Replaces a leading "Me." (any case) with the context name plus a dot. If either argument is
    /// null or whitespace, or the prefix is absent, the name is returned unchanged. Example:
    /// "Me.Level" with context "Tank1" gives "Tank1.Level".
    /// </summary>
    public static string ResolveTagNameUsingContextName(string tagName,
                                                        string contextName)
    {
      var tagNameResolved = tagName;
      if (!string.IsNullOrWhiteSpace(tagName) &&
           !string.IsNullOrWhiteSpace(contextName) &&
          tagName.IndexOf("Me.", StringComparison.OrdinalIgnoreCase) == 0)
      {
        // The first dot is always at index 2 here, so meContext is the three characters "Me."
        // exactly as cased in tagName, which lets the ordinal Replace find them.
        var length = tagName.IndexOf(".", 0, StringComparison.Ordinal);
        var meContext = tagName.Substring(0, length + 1);
        // Replace acts on every occurrence, so "Me.A.Me.B" with context "T" becomes "T.A.T.B".
        tagNameResolved = tagName.Replace(
          meContext, contextName + @".", StringComparison.Ordinal);
      }
      return tagNameResolved;
    }

    /// <summary>
    /// Reads the current tag value once, without a subscription, and converts it through CreateVtq.
    /// Exceptions from the helper are not caught here and reach the caller.
    /// </summary>
    public async Task<ValueTimestampQuality> ReadAsync(IDataItem item)
    {
      if (item == null)
        throw new ArgumentNullException(nameof(item));
      logger.LogTrace("Enter - {0}.{1}()\nParameters:\nIDataItem item - {2}",
        className, nameof(ReadAsync), item);

      var tagReference = TagHelper.TagReference(
        ResolveTagNameUsingContextName(item.Name, item.Identity.ContextName),
        psiClient.Configuration);
      var tagValue = (await psiClientHelper.ReadTagAsync(taskQueue,
        tagReference, psiClient.BaseClient).ConfigureAwait(false));
      logger.LogTrace("Exit - {0}.{1}()-Success",
        className, nameof(ReadAsync));
      return CreateVtq(tagValue);
    }

    public async Task<ItemStatus> WriteAsync(IDataItem item,
                                             WriteValue value,
                                             WriteContext context)
    {
      if (item == null)
        throw new ArgumentNullException(nameof(item));
      if (value == null)
        throw new ArgumentNullException(nameof(value));
      logger.LogTrace(
        "Enter - {0}.{1}()\nParameters:\nIDataItem item - {2},\nWriteValue value - {3}",
        className, nameof(WriteAsync), item, value);

      // These are the defaults for every failure path. Only the Success branch below raises Status
      // to GoodGeneral, so every other outcome keeps BadGeneral together with an error code.
      var itemStatus = new ItemStatus
        {
          Item = item.Identity,
          ErrorCode = ErrorCode.Unknown,
          Status = Quality.BadGeneral
        };

      // A view-only connection is refused locally with BadNotWritable, without any call to the
      // server.
      if (psiClient.IsViewOnly)
      {
        itemStatus.ErrorCode = ErrorCode.BadNotWritable;
        logger.LogInformation("Writing to Tag " + 
          item.Name + " not permitted on view only connection.");
      }
      else
      {
        var tagReference = TagHelper.TagReference(
          ResolveTagNameUsingContextName(item.Name, item.Identity.ContextName),
            psiClient.Configuration);
        // When this returns true, both out values are set, so the .Value accesses below never see
        // null. A false result maps to InvalidValue.
        if (CreateTagValue(value, out var tagValue, out var index))
        {
          // Only the first element of the helper's result tuple, the operation status, is used.
          var status = (await psiClientHelper.WriteTagAsync(
            taskQueue, tagReference, psiClient.BaseClient, 
            tagValue.Value, index.Value).ConfigureAwait(false)).Item1;

          // Maps the PSI status onto the model's error codes, and the mapping is not one to one.
          // For example, InvalidConfigurationError and InvalidClusterError both give BadType, and
          // OutOfRangeError gives OutOfService.
          switch (status.GeneralStatus)
          {
            case OperationStatus.Success:
              itemStatus.ErrorCode = ErrorCode.Success;
              itemStatus.Status = Quality.GoodGeneral;
              break;
            case OperationStatus.DisconnectedError:
              itemStatus.ErrorCode = ErrorCode.Location;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed because the server was not connected.");
              break;
            case OperationStatus.InvalidConfigurationError:
              itemStatus.ErrorCode = ErrorCode.BadType;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed because the tag configuration is invalid.");
              break;
            case OperationStatus.InvalidIndex:
              itemStatus.ErrorCode = ErrorCode.InvalidIndex;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed because an invalid array index was specified.");
              break;
            case OperationStatus.OutOfRangeError:
              itemStatus.ErrorCode = ErrorCode.OutOfService;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed due to data being out of range.");
              break;
            case OperationStatus.ValueError:
              itemStatus.ErrorCode = ErrorCode.InvalidValue;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed due to the invalid value supplied.");
              break;
            case OperationStatus.SecurityError:
              itemStatus.ErrorCode = ErrorCode.NoWriteAccess;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " by the current log-in user is not permitted.");
              break;
            case OperationStatus.WrongState:
              itemStatus.ErrorCode = ErrorCode.BadNotWritable;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " not permitted on read only tag or view only connection.");
              break;
            case OperationStatus.InvalidClusterError:
              itemStatus.ErrorCode = ErrorCode.BadType;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed due to tag name has no cluster being specified.");
              break;
            // Any status not named above also lands here as Unknown.
            case OperationStatus.Failed:
            case OperationStatus.SyntaxError:
            case OperationStatus.UnknownError:
            case OperationStatus.NotSupportedError:
            default:
              itemStatus.ErrorCode = ErrorCode.Unknown;
              logger.LogInformation("Writing to Tag " + item.Name + 
                " failed due to an unspecified reason.");
              break;
          }
        }
        else
        {
          itemStatus.ErrorCode = ErrorCode.InvalidValue;
        }
      }
      logger.LogTrace("Exit - {0}.{1}() - ItemStatus: [{2}, {3}]",
        className, nameof(WriteAsync), itemStatus.ErrorCode.ToString(),
        itemStatus.Status);
      return itemStatus;
    }

    /// <summary>
    /// Creates the subscription proxy for an item but does not start updates; Attach sends the
    /// advice. The work is synchronous and the result is an already completed task. If the Id is
    /// already in subscriptionDictionary, the method returns true and changes nothing, so the
    /// sampling and deadband arguments of that later call are ignored. An exception while building
    /// the proxy is logged and gives false.
    /// </summary>
    public Task<bool> SubscribeAsync(IDataItem item,
                                     TimeSpan sampleInterval,
                                     TimeSpan timeDeadband,
                                     Double valueDeadband,
                                     bool activeState)
    {
      if (item == null)
        throw new ArgumentNullException(nameof(item));
      logger.LogTrace(
        "Enter - {0}.{1}()\nParameters:\nIDataItem item - {2},\nTimeSpan sampleInterval - \n{3},\nTimeSpan timeDeadband - \n{4},\ndouble valueDeadband - \n{5},\nbool activeState - \n{6}",
          className, nameof(SubscribeAsync), item, sampleInterval,
          timeDeadband, valueDeadband, activeState);

      var isSuccess = true;
      var tagName = ResolveTagNameUsingContextName(item.Name, item.Identity.ContextName);

      // Check for available subscription.
      if (!subscriptionDictionary.TryGetValue(item.Id, out var subscription))
      {
        logger.LogTrace(
          "{0}.{1}() - Getting value from subscriptionDictionary for Item - Id={2}, Name={3} is success",
            className, nameof(SubscribeAsync), item.Id, tagName);
        try
        {
          // Process new subscription.
          var tagReference = TagHelper.TagReference(tagName,
            psiClient.Configuration);
          var tag = new RemoteTagProxy(taskQueue, tagReference,
                                       psiClient.BaseClient);
          // The whole interval is sent in seconds, rounded up, so a positive sub-second interval
          // sends 1. timeDeadband and activeState are not passed
          // to the server.
          var subscriptionOptions = new System.Collections.Generic.List <PSIAttribute>
          {
            new PSIAttribute(AttributeId.ValueSendInterval,
                       new PSIValue<UInt32>((UInt32)Math.Ceiling(sampleInterval.TotalSeconds)),
                       true),
            new PSIAttribute(AttributeId.ValueSendDeadband,
                       new PSIValue<Double>(valueDeadband), true),
            new PSIAttribute(AttributeId.QualitySendMask,
                       new PSIValue<Byte>(0), true),
            new PSIAttribute(AttributeId.LogValueSend,
                       new PSIValue<Boolean>(true), true),
            new PSIAttribute(AttributeId.RetrieveValue,
                       new PSIValue<Boolean>(false), true),
            new PSIAttribute(AttributeId.LogHist,
                       new PSIValue<Boolean>(false), true),
            new PSIAttribute(AttributeId.LogEvent,
                       new PSIValue<Boolean>(false), true),
            new PSIAttribute(AttributeId.EventHistorySupport,
                       new PSIValue<String>(String.Empty), true),
            new PSIAttribute(AttributeId.EventSupport,
                       new PSIValue<Boolean>(false), true),
            new PSIAttribute(AttributeId.EventStateSupport,
                       new PSIValue<String>(String.Empty), true),
            new PSIAttribute(AttributeId.WantUpdate,
                       new PSIValue<Boolean>(true), false),
            new PSIAttribute(AttributeId.WantMinMax,
                       new PSIValue<Int32>(0), true),
            new PSIAttribute(AttributeId.WantChanges,
                       new PSIValue<Boolean>(true), false),
            new PSIAttribute(AttributeId.WantQuality,
                       new PSIValue<Boolean>(false), false),
            new PSIAttribute(AttributeId.WantSubtagsMask,
                       new PSIValue<UInt32>(0), false),
            new PSIAttribute(AttributeId.WantAverage,
                       new PSIValue<Int64>(0), false)
          };
          // The proxy is only stored here. Attach registers it with the tag later through
          // AddSubscription.
          var subscriptionProxy = new RemoteSubscriptionProxy(
                                        taskQueue, tag,
                                        tagReference,
                                        item.ToString(),
                                        subscriptionOptions);
          subscriptionDictionary.TryAdd(item.Id, subscriptionProxy);
          logger.LogTrace(
            "{0}.{1}() - Subscription created for tag Id={2}, Name={3} and item added to subscription factory",
              className, nameof(SubscribeAsync), item.Id, tagName);
        }
        catch (Exception ex)
        {
          isSuccess = false;
          logger.LogWarning(
            "Exception while Subscribing tag, Id={0}, Name={1}, Exception: {2}",
              item.Id, tagName, ex.Message);
          logger.LogTrace("{0}.{1}() - Failed. Item Id={2}, name={3}, Exception: {4}",
            className, nameof(SubscribeAsync), item.Id, tagName, ex);
        }
      }
      logger.LogTrace("Exit - {0}.{1}() - isSuccess {2} - ",
        className, nameof(SubscribeAsync), isSuccess);
      return Task.FromResult(isSuccess);
    }

    /// <summary>
    /// Acts only when the item holds its last reference, meaning SubscriptionReferenceCount is 1;
    /// otherwise nothing is removed and true is returned. The entry in valueChangedHandlers is left
    /// alone, so Detach must run first. Detach finds the proxy through subscriptionDictionary, and
    /// a handler entry left behind would make a later Attach for the same Id skip hooking.
    /// </summary>
    public Task<bool> UnsubscribeAsync(IDataItem item)
    {
      if (item == null)
        throw new ArgumentNullException(nameof(item));
      logger.LogTrace(
        "Enter - {0}.{1}()\nParameters:\nIDataItem item - {2}",
          className, nameof(UnsubscribeAsync), item);

      var isSuccess = true;
      var tagName = ResolveTagNameUsingContextName(item.Name, item.Identity.ContextName);

      // The entry is taken out of the dictionary before RemoveSubscription runs, so if the tag
      // throws, the Id is still unsubscribed locally and the result is false.
      if (item.SubscriptionReferenceCount == 1 &&
          subscriptionDictionary.TryRemove(item.Id, out var subscriptionProxy))
      {
        try
        {
          subscriptionProxy.Tag.RemoveSubscription(subscriptionProxy);
          logger.LogTrace(
            "{0}.{1}() - Removed subscription for tag, Item Id={2}, Name={3}",
              className, nameof(UnsubscribeAsync), item.Id, tagName);
        }
        catch (Exception ex)
        {
          isSuccess = false;
          logger.LogError(
            "Exception while Unsubscribing tag, Id={0}, Name={1}, Exception: {2}",
              item.Id, tagName, ex.Message);
          logger.LogTrace(
            "Exit - {0}.{1}() - Failed.\nException:\n{2}",
              className, nameof(UnsubscribeAsync), ex);
        }
      }
      logger.LogTrace("Exit - {0}.{1}() - isSuccess {2} - ",
        className, nameof(UnsubscribeAsync), isSuccess);
      return Task.FromResult(isSuccess);
    }

    /// <summary>
    /// Hooks onValueChanged to the item's proxy and starts server updates, but only the first time
    /// for an Id. Later calls, even with a different handler, change nothing. Without a prior
    /// SubscribeAsync the call only logs a failure.
    /// </summary>
    public void Attach(IDataItem item,
                       DataSourceTagChangedHandler onValueChanged)
    {
      if (item == null)
        throw new ArgumentNullException(nameof(item));
      logger.LogTrace(
        "Enter - {0}.{1}()\nParameters:\nIDataItem item - {2},\nDataSourceTagChangedHandler onValueChanged - \n{3}",
          className, nameof(Attach), item, onValueChanged);

      var tagName = ResolveTagNameUsingContextName(item.Name, item.Identity.ContextName);

      if (subscriptionDictionary.TryGetValue(item.Id, out var subscription))
      {
        // Attach ValueChanged EventHandler only once per Data Item
        if(!valueChangedHandlers.ContainsKey(item.Id))
        {
          logger.LogTrace(
            "{0}.{1}() - Attaching subscription for tag Item Id={2}, Name={3}",
            className, nameof(Attach), item.Id, tagName);
          // Each change is converted with CreateVtq from the subscription's current value and
          // passed on with the subscription as sender.
          void EventHandler(ISubscription subscription) =>
            onValueChanged(subscription, new DataSourceTagChangedEvent(
            CreateVtq(subscription.Value)));
          subscription.ValueChanged += EventHandler;
          // Storing this same delegate instance is what lets Detach and Dispose remove it with -=.
          valueChangedHandlers.TryAdd(item.Id, EventHandler);

          // Send advice from the subscription
          subscription.Tag.AddSubscription(subscription);
        }
        logger.LogTrace("Exit - {0}.{1}() - Success",
          className, nameof(Attach));
      }
      else
      {
        logger.LogTrace(
          "{0}.{1}() - Getting value from subscriptionDictionary for Item - Id={2}, Name={3} - failed",
            className, nameof(Attach), item.Id, tagName);
        logger.LogTrace("Exit - {0}.{1}() - Failed",
          className, nameof(Attach));
      }
    }

    /// <summary>
    /// Unhooks the handler stored by Attach, but only when the proxy exists and the item holds its
    /// last reference. The proxy stays registered with its tag until UnsubscribeAsync runs.
    /// </summary>
    public void Detach(IDataItem item,
                       DataSourceTagChangedHandler onValueChanged)
    {
      if (item == null)
        throw new ArgumentNullException(nameof(item));
      logger.LogTrace(
        "Enter - {0}.{1}()\nParameters:\nIDataItem item - {2},\nDataSourceTagChangedHandler onValueChanged - \n{3}",
          className, nameof(Detach), item, onValueChanged);

      var tagName = ResolveTagNameUsingContextName(item.Name, item.Identity.ContextName);

      if (subscriptionDictionary.TryGetValue(item.Id, out var subscription) &&
          item.SubscriptionReferenceCount == 1)
      {
        // If Attach never ran for this Id, there is nothing to remove and the call returns
        // quietly.
        if (valueChangedHandlers.TryGetValue(item.Id, out var remove))
        {
          logger.LogTrace(
            "{0}.{1}() - Detaching subscription for tag: Item Id={2}, Name={3}",
            className, nameof(Detach), item.Id, tagName);
          subscription.ValueChanged -= remove;
          valueChangedHandlers.TryRemove(item.Id, out var value);
          logger.LogTrace("Exit - {0}.{1}() - Success",
            className, nameof(Detach));
        }
      }
      else
      {
        logger.LogTrace(
          "{0}.{1}() - Getting value from subscriptionDictionary for Item - Id={2}, Name={3} - failed",
            className, nameof(Detach), item.Id, tagName);
        logger.LogTrace("Exit - {0}.{1}() - Failed",
          className, nameof(Detach));
      }
    }

    /// <summary>
    /// After the first call, repeated calls are ignored through the disposed flag.
    /// </summary>
    public void Dispose()
    {
      logger.LogTrace(
        "Enter - {0}.{1}()\nParameters:\nThis method has no parameters",
          className, nameof(Dispose));
      Dispose(true);
      logger.LogTrace("Exit - {0}.{1}() - Success",
        className, nameof(Dispose));
    }

    /// <summary>
    /// Builds the PSI value for a write. Returns false for a null writeValue or for a value type
    /// outside the listed cases. Otherwise it sets index and a TagValue with GoodGeneral quality
    /// and a zero timestamp. The value is rebuilt from its raw bytes by type, as an array when
    /// IsArray is set.
    /// </summary>
    private static bool CreateTagValue(WriteValue writeValue,
                                       out TagValue? tagValue,
                                       out Int32? index)
    {
      tagValue = null;
      index = null;
      if (writeValue != null)
      {
        TypeCode typeCode;
        switch (writeValue.Vtq.Value.TypeInformation)
        {
          case ValueType.Byte:
          case ValueType.SByte:
          case ValueType.Int16:
          case ValueType.Int32:
          case ValueType.Int64:
          case ValueType.UInt16:
          case ValueType.UInt32:
          case ValueType.UInt64:
          case ValueType.Char:
          case ValueType.Single:
          case ValueType.Double:
          case ValueType.Date:
          case ValueType.Currency:
          case ValueType.Decimal:
          case ValueType.Text:
            // A missing element index defaults to 0, so a scalar write passes index 0.
            index = writeValue.ArrayElementIndex ?? 0;
            break;
          default:
            return false;
        }

        typeCode = writeValue.Vtq.Value.TypeInformation;
        // The array and scalar branches differ only in which factory rebuilds the bytes.
        if (writeValue.Vtq.Value.IsArray)
        {
          var value = IPSIValue.CreatePSIValueArray(typeCode,
                                                     writeValue.Vtq.Value
                                                      .GetAsBytes());
          tagValue = new TagValue(value,
                                   Torleren.Platform.PSI.Quality.GoodGeneral,
                                   Timestamp.Zero);
        }
        else
        {
          var value = IPSIValue.CreatePSIValue(typeCode,
                                                writeValue.Vtq.Value
                                                 .GetAsBytes());
          tagValue = new TagValue(value,
                                   Torleren.Platform.PSI.Quality.GoodGeneral,
                                   Timestamp.Zero);
        }
      }
      // True exactly when a supported type reached one of the branches above.
      return tagValue.HasValue;
    }

    /// <summary>
    /// Turns a PSI tag value into a model record and keeps the tag's timestamp. The OPC conversion
    /// is done only to obtain the quality; the value itself is rebuilt separately.
    /// </summary>
    private ValueTimestampQuality CreateVtq(TagValue tagValue)
    {
      ValueTimestampQuality vtq;
      if (tagValue.Value != null)
      {
        var opcValue = psiOpcConverter.CreateOpcValue(
                                          tagValue, default(IFormatProvider));
        var type = tagValue.Value.TypeInformation;
        var quality = Quality.CreateFromDaQuality(opcValue.Quality);
        // Arrays are rebuilt from raw bytes; scalars are built from the PSI value itself.
        vtq = new ValueTimestampQuality(
                  tagValue.Value.IsArray
                    ? IValue.CreateValueArray(type,
                                              tagValue.Value.GetAsBytes())
                    : IValue.CreateValue(type, tagValue.Value),
                  quality, tagValue.Timestamp);
      }
      else
      {
        // A tag without a value still carries a quality and a timestamp, so the record keeps both
        // and holds a null value.
        var quality = Quality.CreateFromDaQuality(psiOpcConverter.CreateOpcValue(
          tagValue, default(IFormatProvider)).Quality);
        vtq = new ValueTimestampQuality(null, quality, tagValue.Timestamp);
      }
      return vtq;
    }

    /// <summary>
    /// Only the first call does any work. The disposed flag is set before teardown, so a throw
    /// during teardown still stops later calls from retrying.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (disposed)
      {
        return;
      }

      disposed = true;
      if (disposing)
      {
        // The keys are copied to a list first, so removals during the parallel pass do not disturb
        // the enumeration. Each key is torn down at most once, because only the caller whose
        // TryRemove succeeds goes on.
        subscriptionDictionary.Keys.ToList().AsParallel().ForAll(key =>
        {
          shutdownSubscription(key);
        });
        void shutdownSubscription(ulong key)
        {
          if (subscriptionDictionary.TryRemove(key, out var subscription))
          {
            // A proxy that was subscribed but never attached has no handler and only gets
            // RemoveSubscription.
            if (valueChangedHandlers.TryGetValue(key, out var remove))
            {
                subscription.ValueChanged -= remove;
            }
            subscription.Tag.RemoveSubscription(subscription);
          }
        };

        // Clear all the value changed handlers and subscriptions
        valueChangedHandlers.Clear();
        // Clearing after the pass also drops handler entries whose Id was no longer in
        // subscriptionDictionary.
        subscriptionDictionary.Clear();

        logger.LogInformation("Closing data connections");
        // The client is disposed last, after every proxy built on its BaseClient has been removed
        // from its tag.
        psiClient.Dispose();
      }
    }
  }
}
