/*
 * Checks that TextToSpeech.Speak launches espeak-ng and returns without waiting for it. It does
 * this by putting a shell script of that name first on PATH that blocks until a go file appears
 * and then saves its standard input. It also checks that Dispose does not throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using RalviRix;
using Xunit;

namespace Parts.Tests
{
    public class TextToSpeechTests
    {
        [Fact]
        public void SpeakStartsEspeakWithoutWaitingForIt()
        {
            // An espeak-ng first on PATH that waits for a "go" file, then records what it was given.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string espeak = Path.Combine(dir, "espeak-ng");
            // The script polls up to 300 times at 0.1 s, about 30 s, then copies stdin to .part
            // and renames it to .txt, so the test never reads a half-written file.
            File.WriteAllText(espeak, "#!/bin/sh\ni=0\nwhile [ ! -f \"$0.go\" ] && [ $i -lt 300 ]; do sleep 0.1; i=$((i+1)); done\ncat > \"$0.part\"\nmv \"$0.part\" \"$0.txt\"\n");
            Process.Start("chmod", "+x " + espeak).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending with ':' puts the script ahead of any installed espeak-ng; the old PATH
            // is restored in finally.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                using (var speech = new TextToSpeech())
                {
                    speech.Speak("Tank one level high");
                }
                // No .txt yet shows that Speak and Dispose returned while the script was still
                // blocked.
                Assert.False(File.Exists(espeak + ".txt"));
                File.WriteAllText(espeak + ".go", "");
                var watch = Stopwatch.StartNew();
                while (!File.Exists(espeak + ".txt") && watch.ElapsedMilliseconds < 30000)
                    System.Threading.Thread.Sleep(50);
                // The text must arrive on stdin exactly as given, with no added newline.
                Assert.Equal("Tank one level high", File.ReadAllText(espeak + ".txt"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void DisposeReleasesTheVoice()
        {
            var speech = new TextToSpeech();
            Assert.Null(Record.Exception(() => speech.Dispose()));
        }
    }
}
