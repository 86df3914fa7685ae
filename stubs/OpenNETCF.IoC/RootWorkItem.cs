// Stand-in for OpenNETCF.IoC: the services of the root work item, one instance per service type.
using System;
using System.Collections.Generic;

namespace OpenNETCF.IoC
{
    public static class RootWorkItem
    {
        public static ServiceCollection Services { get; } = new ServiceCollection();
    }

    public sealed class ServiceCollection
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        internal ServiceCollection()
        {
        }

        // The instance added for the type, or null.
        public TService Get<TService>()
        {
            lock (services)
                return services.TryGetValue(typeof(TService), out object service) ? (TService)service : default(TService);
        }

        // A type has one service: adding a second throws.
        public void Add<TService>(TService serviceInstance)
        {
            lock (services)
                services.Add(typeof(TService), serviceInstance);
        }
    }
}
