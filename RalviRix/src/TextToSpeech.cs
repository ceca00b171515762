/*
 * Wraps a SpeechLib SpVoice COM object to speak text without blocking, and releases it on disposal
 * or finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace RalviRix
{
    public class TextToSpeech : IDisposable
    {
        private readonly SpeechLib.SpVoice _reader;

        public TextToSpeech()
        {
            _reader = new SpeechLib.SpVoice();
        }

        public void Speak(string text)
        {
            // The async flag makes Speak return at once while speech continues.
            _reader.Speak(text, SpeechLib.SpeechVoiceSpeakFlags.SVSFlagsAsync);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TextToSpeech()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both dispose paths reach this release, after which _reader must not be used.
            Marshal.FinalReleaseComObject(_reader);
        }
    }
}
