/*
 * Register and Unregister take a recipient and an Action<TMessage>, and Send takes a TMessage of
 * the same type.
 */
using System;

namespace JaldeMex.ValraRio.Services.EventAggregator
{
    public interface IEventAggregatorService
    {
        void Register<TMessage>(object recipient, Action<TMessage> action);

        void Unregister<TMessage>(object recipient, Action<TMessage> action);

        void Send<TMessage>(TMessage message);
    }
}
