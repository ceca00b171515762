/*
 * Extends IHelpProvider with a way to show help for a HelpTopicId value.
 */
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Services
{
    public interface ICanHelpService : IHelpProvider
    {
        void ShowHelp(HelpTopicId topicId);
    }
}
