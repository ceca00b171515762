using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace JaldeMex.Common.Util
{
    /// <summary>A TextBlock that UI automation sees as a control (a plain TextBlock is hidden inside templates).</summary>
    public class AutomatableTextBlock : TextBlock
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AutomatableTextBlockAutomationPeer(this);
        }

        private sealed class AutomatableTextBlockAutomationPeer : TextBlockAutomationPeer
        {
            public AutomatableTextBlockAutomationPeer(TextBlock owner) : base(owner)
            {
            }

            protected override bool IsControlElementCore()
            {
                return true;
            }
        }
    }
}
