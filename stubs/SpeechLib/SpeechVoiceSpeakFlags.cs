// Stands in for SpeechLib.SpeechVoiceSpeakFlags of the Windows speech COM library (Interop.SpeechLib).
namespace SpeechLib
{
    public enum SpeechVoiceSpeakFlags
    {
        SVSFlagsAsync = 1
    }
}
