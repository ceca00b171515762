#if NETFRAMEWORK
// The PSI client's and server's performance counter categories, as Torleren.Platform's task counters.
namespace Torleren.Platform.PSI.Client
{
    using Torleren.Platform.Instrumentation;

    public class ClientCounters : CounterCategoryBase<ClientCounters>
    {
        protected override string CategoryName => "Torleren PSI Client";

        protected override string[] CounterNames => new[] { "Subscriptions", "Values Received/sec" };
    }
}

namespace Torleren.Platform.PSI.Server
{
    using Torleren.Platform.Instrumentation;

    public class ServerCounters : CounterCategoryBase<ServerCounters>
    {
        protected override string CategoryName => "Torleren PSI Server";

        protected override string[] CounterNames => new[] { "Sessions", "Values Sent/sec" };
    }
}
#endif
