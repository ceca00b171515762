/*
 * Starts the native HTML5 help at construction with Default.htm under the ini file's BinDirectory,
 * then opens topics by id. Default is sent as an empty string, and Shutdown does nothing.
 */
using System;
using System.IO;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.Util;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class HelpProvider : IHelpProvider
    {
        public HelpProvider(IServiceProvider serviceProvider)
        {
            var helpTopics = Path.Combine(serviceProvider.GetService<ITorlerenIniFile>().BinDirectory, @"Help\SCADA Help\Default.htm");
            NativeMethods.Html5HelpInitialize(helpTopics);
        }

        public void ShowHelp(string topicId)
        {
            NativeMethods.Html5HelpTopicAsString(topicId == HelpTopicId.Default ? string.Empty : topicId);
        }

        public void Shutdown()
        {
        }
    }
}
