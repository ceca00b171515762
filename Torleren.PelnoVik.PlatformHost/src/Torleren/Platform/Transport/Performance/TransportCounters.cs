#if NETFRAMEWORK
// Torleren.Platform.Transport.Performance (home: Torleren.Platform.Transport/, which lacks it):
// the transport's performance counter categories, as Torleren.Platform's task counters.
namespace Torleren.Platform.Transport.Performance
{
    using Torleren.Platform.Instrumentation;

    public class SessionTransportCounters : CounterCategoryBase<SessionTransportCounters>
    {
        protected override string CategoryName => "Torleren Session Transport";

        protected override string[] CounterNames => new[] { "Messages Sent/sec", "Messages Received/sec" };
    }

    public class TransportHostCounters : CounterCategoryBase<TransportHostCounters>
    {
        protected override string CategoryName => "Torleren Transport Host";

        protected override string[] CounterNames => new[] { "Sessions" };
    }
}
#endif
