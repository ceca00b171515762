using System;
using ArchestrA.Visualization.Client.Application;
using GalaSoft.MvvmLight.Messaging;

namespace JaldeMex.ValraRio.Services.EventAggregator
{
    /// <summary>
    /// Routes messages by type over an MVVM Light messenger of its own; recipients are held weakly, as the messenger
    /// does.
    /// </summary>
    public sealed class EventAggregatorService : IEventAggregatorService, IExtension
    {
        private readonly IMessenger messenger = new Messenger();

        public string ExtensionTypeName
        {
            get { return nameof(EventAggregatorService); }
        }

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            this.messenger.Register(recipient, action);
        }

        public void Unregister<TMessage>(object recipient, Action<TMessage> action)
        {
            this.messenger.Unregister(recipient, action);
        }

        public void Send<TMessage>(TMessage message)
        {
            this.messenger.Send(message);
        }
    }
}
