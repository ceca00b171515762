/*
 * Maps each registered type to a single instance. Add replaces an earlier instance of the same
 * type, GetService throws KeyNotFoundException for a type never added, and Dispose disposes every
 * registered IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Graphics.Editor
{
    sealed class ServiceProvider : IServiceProvider, IDisposable
    {
        readonly IDictionary<Type, object> services = new Dictionary<Type, object>();

        public object GetService(Type serviceType)
        {
            return services[serviceType];
        }

        public void Add<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public void Dispose()
        {
            var disposables = services.Values.OfType<IDisposable>();
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }
        }
    }
}
