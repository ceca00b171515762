namespace Torleren.PSI.IxrorioClient
{
    using System;
    using System.Threading.Tasks;

    using IXRORIO.Model;
    using IXRORIO.Provider;

    /// <summary>
    /// Represents a data item on the OPC UA server.
    /// </summary>
    public class DataItem : DataItemBase
    {
        /// <summary>
        /// The UA client.
        /// </summary>
        private readonly IRuntimeDataClient runtimeDataClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataItem"/> class.
        /// </summary>
        /// <param name="itemIdentity">The unique identity of the item.</param>
        /// <param name="writeCapabilities">The write capabilities of the item.</param>
        /// <param name="client">The client.</param>
        public DataItem(ItemIdentity itemIdentity, WriteCapabilities writeCapabilities, IRuntimeDataClient client) : base(itemIdentity, writeCapabilities)
        {
            // The client is stored without a null check; read, subscribe, unsubscribe and write
            // will fail later if it is null.
            this.runtimeDataClient = client;
        }

        /// <inheritdoc />
        public override Task<ValueTimestampQuality> ReadAsync()
        {
            // Every operation passes this item itself to the shared runtime data client, which
            // resolves it through the item's identity.
            return this.runtimeDataClient.ReadAsync(this);
        }

        /// <inheritdoc />
        public override Task<bool> SubscribeAsync(TimeSpan sampleInterval, TimeSpan timeDeadband, double valueDeadband, bool activeState)
        {
            // The sample interval, deadbands and active state are passed on unchanged; no range
            // check happens here.
            return this.runtimeDataClient.SubscribeAsync(this, sampleInterval, timeDeadband, valueDeadband, activeState);
        }

        /// <inheritdoc />
        public override Task<bool> UnsubscribeAsync()
        {
            return this.runtimeDataClient.UnsubscribeAsync(this);
        }

        /// <inheritdoc />
        public override Task<ItemStatus> WriteAsync(WriteValue value, WriteContext context)
        {
            return this.runtimeDataClient.WriteAsync(this, value, context);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The leading line break puts each item on its own line when several are logged
            // together.
            return
            "\n{" +
            $"Id = {this.Id}" +
            $", Name = {this.Name}" +
            $", IdentityName = {this.Identity.Name}" +
            $", IndexRange = {this.Identity.IndexRange}" +
            $", ContextName = {this.Identity.ContextName}" +
            $", ItemIdentityType = {this.Identity.Type}" +
            $", Context Name = {this.Identity.ContextName}" +
            $", RegistrationReferenceCount = {this.RegistrationReferenceCount}" +
            $", SubscriptionReferenceCount = {this.SubscriptionReferenceCount}" +
            $", Writing Capabilities = {this.WriteCapabilities}" +
            "}";
        }
    }
}
