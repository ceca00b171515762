// Stands in for SpeechLib.SpVoice, the Windows speech COM voice (Interop.SpeechLib): it speaks through espeak-ng.
// The voice extends a COM class whose object is made here, not taken from the registry, so the runtime treats
// it as a COM object and Marshal.FinalReleaseComObject releases it as it does the Windows voice.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SpeechLib
{
    [ComImport]
    [Guid("96749377-3391-11D2-9EE3-00C04F797396")]
    public class SpVoiceClass
    {
    }

    public class SpVoice : SpVoiceClass
    {
        static SpVoice()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new VoiceObject()));
        }

        /// <summary>
        /// Speaks the text with espeak-ng; with SVSFlagsAsync it returns once the speaker is started.
        /// </summary>
        public void Speak(string Text, SpeechVoiceSpeakFlags Flags)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("espeak-ng", "--stdin");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            Process process = Process.Start(startInfo);
            process.StandardInput.Write(Text);
            process.StandardInput.Close();
            if ((Flags & SpeechVoiceSpeakFlags.SVSFlagsAsync) == 0)
            {
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// The COM object behind a voice.
    /// </summary>
    [ComVisible(true)]
    internal class VoiceObject
    {
    }
}
