/*
 * Tests ZalvoTo's Module1 helpers: colour parsing with a fallback chosen by identifier, lookup of
 * culture-specific identity and terms files under a res folder, and closing the splash screen.
 * Culture-dependent tests switch the thread culture only for their body. File tests each work in a
 * fresh temp folder with an empty res subfolder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SolviZa;
using Torleren.PelnoVik.ZalvoTo;
using Xunit;

namespace Parts.Tests
{
    /// <summary>
    /// Same collection as SplashScreenTests, so the static splash is shown by one test at a time.
    /// </summary>
    [Collection("Splash")]
    public class ZalvoToTests
    {
        [Fact]
        public void ParseColorReadsRgb()
        {
            // A comma-separated triple becomes an opaque RGB colour.
            Assert.Equal(Color.FromArgb(10, 20, 30), (Color)Module1.ParseColor("10,20,30", 1));
        }

        [Fact]
        public void ParseColorFallsBackToTheDefaultOfItsIdentifier()
        {
            // None of these parses as RGB: "transparent" in either case, a non-number, and 300,
            // which is outside 0–255. The expected result then depends on the identifier given,
            // and for identifier 0 it also differs between "transparent" and the out-of-range
            // triple.
            Assert.Equal(Color.Empty, (Color)Module1.ParseColor("transparent", 0));
            Assert.Equal(Color.White, (Color)Module1.ParseColor("TRANSPARENT", 2));
            Assert.Equal(Color.Black, (Color)Module1.ParseColor("10,x,30", 1));
            Assert.Equal(Color.FromArgb(0, 149, 48), (Color)Module1.ParseColor("10,300,30", 0));
        }

        [Fact]
        public void IdentityFileOfTheCultureIsFoundElseTheNeutralOne()
        {
            string dir = TempDir();
            InCulture("fr-FR", () =>
            {
                // With no Identity.fr.xml present, the neutral name is returned; once the file for
                // the culture's two-letter language exists, it is preferred. Paths come back
                // relative to dir, with backslashes.
                Assert.Equal("res\\Identity.xml", Module1.GetIdentityXml(dir));
                File.WriteAllText(Path.Combine(dir, "res", "Identity.fr.xml"), "<IdentityParameters/>");
                Assert.Equal("res\\Identity.fr.xml", Module1.GetIdentityXml(dir));
            });
        }

        [Fact]
        public void TermFileDictionaryPutsTheCultureFirstAndMissingFilesAsNull()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "res", "eula.en.rtf"), "EULA");
            var termFiles = new Dictionary<string, TermFileInfo>
            {
                { "en", new TermFileInfo { _termName = "EULA (English)", _location = "res/eula.en.rtf" } },
                { "de", new TermFileInfo { _termName = "EULA (Deutsch)", _location = "res/eula.de.rtf" } },
            };
            InCulture("de-DE", () =>
            {
                // Under de-DE the German entry comes first although it is declared second. Its
                // file was never written, so its value is null, while the English entry maps to
                // dir combined with its location.
                var terms = Module1.CreateTermFileDictionary(termFiles, dir);
                Assert.Equal(new[] { "EULA (Deutsch)", "EULA (English)" }, terms.Keys.ToArray());
                Assert.Null(terms["EULA (Deutsch)"]);
                Assert.Equal(Path.Combine(dir, "res/eula.en.rtf"), terms["EULA (English)"]);
            });
        }

        [Fact]
        public void CloseZallanexSplashScreenClosesTheSplash()
        {
            var closed = new ManualResetEventSlim();
            SplashScreenZallanex.RegisteredHandler onClose = () => closed.Set();
            SplashScreenZallanex.OnSplashClose += onClose;
            try
            {
                SplashScreenZallanex.Show(3000, "Runtime", "1.0", "Loading", null, null, Color.Black, true);
                // The module helper alone must close the splash; the handler is removed in finally
                // so later shows do not signal this event.
                Module1.CloseZallanexSplashScreen();
                Assert.True(closed.Wait(20000));
            }
            finally
            {
                SplashScreenZallanex.OnSplashClose -= onClose;
            }
        }

        private static string TempDir()
        {
            // Random folder name plus an empty res subfolder, where the files in these tests are
            // placed.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "res"));
            return dir;
        }

        private static void InCulture(string name, System.Action action)
        {
            // Restoring the culture in finally means an assertion failing inside action leaves
            // later tests on the original culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
