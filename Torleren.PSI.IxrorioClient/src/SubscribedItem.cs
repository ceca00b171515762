namespace Torleren.PSI.IxrorioClient
{
    using Torleren.Platform.PSI;
    using IXRORIO.Model;
    using IXRORIO.Provider;

    /// <summary>
    /// A class to provide functionality for handling Subscribed Items.
    /// </summary>
    public sealed class SubscribedItem : DataSubscribedItemBase
    {
        private readonly IRuntimeDataClient runtimeDataClient;

        /// <summary>
        /// Constructor to initialises the class.
        /// </summary>
        /// <param name="item">An instance of <see cref="IDataItem"/> class.</param>
        /// <param name="monitoredItem">An instance of <see cref="MonitoredItem"/> class.</param>
        /// <param name="client">An instance of <see cref="IRuntimeDataClient"/> interface.</param>
        public SubscribedItem(IDataItem item, MonitoredItem monitoredItem, IRuntimeDataClient client)
            : base(item, monitoredItem)
        {
            // The client is not null-checked here, so a null client only fails later when Attach
            // or Detach is called.
            this.runtimeDataClient = client;
        }

        /// <inheritdoc/>
        public override void Attach()
        {
            // Detach must pass the same handler as Attach so the client can match and remove the
            // registration.
            this.runtimeDataClient.Attach(this.Item, this.OnValueChanged);
        }

        /// <inheritdoc/>
        public override void Detach()
        {
            this.runtimeDataClient.Detach(this.Item, this.OnValueChanged);
        }

        private void OnValueChanged(object sender, DataSourceTagChangedEvent eventArgs)
        {
            // Events without a value are dropped and raise no notification.
            if (eventArgs?.Vtq == null)
            {
                return;
            }

            // Every forwarded change is reported with Success and GoodGeneral quality, whatever
            // the incoming event says.
            var args = new MonitoredItemChangedEventArgs(
                       new MonitoredItemValue { Item = this.MonitoredItem.Item, Vtq = eventArgs.Vtq }, ErrorCode.Success, IXRORIO.Model.Quality.GoodGeneral);
            this.OnValueChanged(args);
        }
    }
}
