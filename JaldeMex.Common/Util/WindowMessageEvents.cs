using System;

namespace JaldeMex.Common.Util
{
    /// <summary>
    /// A window message that the IDE host relays to its plug-ins through the event aggregator: WParam and LParam as
    /// the sender posted them. The subclasses are the compiler's and packer's notifications.
    /// </summary>
    public class WindowMessageEvent
    {
        public WindowMessageEvent()
        {
        }

        public WindowMessageEvent(IntPtr wParam, IntPtr lParam)
        {
            this.WParam = wParam;
            this.LParam = lParam;
        }

        public IntPtr WParam { get; set; }

        public IntPtr LParam { get; set; }
    }

    public class CompilerStartMessageEvent : WindowMessageEvent
    {
    }

    /// <summary>Compiled without errors (LParam 1 when the message comes from the compiler).</summary>
    public class CompiledMessageEvent : WindowMessageEvent
    {
    }

    public class CompiledWithWarningsMessageEvent : WindowMessageEvent
    {
    }

    public class UncompiledMessageEvent : WindowMessageEvent
    {
    }

    public class CompilerCancelMessageEvent : WindowMessageEvent
    {
    }

    public class PackStartMessageEvent : WindowMessageEvent
    {
    }

    public class PackEndMessageEvent : WindowMessageEvent
    {
    }

    public class GraphicsPackStartMessageEvent : WindowMessageEvent
    {
    }

    public class GraphicsPackEndMessageEvent : WindowMessageEvent
    {
    }

    public class UpdatePagesStartMessageEvent : WindowMessageEvent
    {
    }

    public class UpdatePagesEndMessageEvent : WindowMessageEvent
    {
    }

    /// <summary>Another tool asks the IDE window to hide (collapse) itself.</summary>
    public class CollapseIdeMessageEvent : WindowMessageEvent
    {
    }

    /// <summary>Another tool asks the IDE window to show itself again.</summary>
    public class ShowIdeMessageEvent : WindowMessageEvent
    {
    }
}
