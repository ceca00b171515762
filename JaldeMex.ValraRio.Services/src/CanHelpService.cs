/*
 * Drives an HTML help viewer through two native functions. The constructor points the viewer at a
 * default page under the application's bin directory, and each ShowHelp call then passes a topic
 * string to it. The enum overload turns a topic id into decimal text before calling the string
 * overload, so every request crosses the native boundary as an ANSI string.
 */
using System.IO;
using System.Runtime.InteropServices;

using JaldeMex.Common.Util;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    public class CanHelpService : ICanHelpService
    {
        [DllImport("techdo32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
        static extern void Html5HelpInitialize(string defaultHtmlFilePath);

        [DllImport("techdo32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
        static extern void Html5HelpTopicAsString(string topic);            // call Help using Topic ID string

        public enum ShowWindowCommands : int
        {
            Hide = 0,
            Normal = 1,
            Minimized = 2,
            Maximized = 3,
            Restore = 9,
        }

        public CanHelpService(ITorlerenIniFileService torlerenIniFileService)
        {
            ThrowHelper.ThrowIfArgumentNull(torlerenIniFileService, nameof(torlerenIniFileService));

            // This is the only call shown to the initialize function, so the viewer has its
            // default page before any ShowHelp call reaches the topic function.
            Html5HelpInitialize(Path.Combine(torlerenIniFileService.BinDirectory, @"Help\SCADA Help\Default.htm"));
        }

        public string ExtensionTypeName { get { return "CanHelpService"; } }

        public void ShowHelp(HelpTopicId topicId)
        {
            // None maps to an empty string, not "0"; any other member is sent as its integer
            // value, so a member with value 1200 goes out as "1200".
            var topicIdString = (topicId == HelpTopicId.None)
                                    ? string.Empty
                                    : string.Format("{0}", (int)topicId);

            ShowHelp(topicIdString);
        }

        public void ShowHelp(string topicId)
        {
            Html5HelpTopicAsString(topicId);
        }

        public void Shutdown()
        {
        }
    }
}
