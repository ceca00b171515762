/*
 * Shows the static splash screen, sets its progress or status text, closes it, and waits up to 20
 * seconds for OnSplashClose to fire.
 */
using System.Threading;
using SolviZa;
using Xunit;

namespace Parts.Tests
{
    /// <summary>
    /// Shares the "Splash" collection with ZalvoToTests, so xUnit runs these tests one at a time
    /// and the static splash is never shown by two tests at once.
    /// </summary>
    [Collection("Splash")]
    public class SplashScreenTests
    {
        [Fact]
        public void SplashShowsReportsProgressAndRaisesCloseEvent()
        {
            var closed = new ManualResetEventSlim();
            SplashScreenZallanex.OnSplashClose += () => closed.Set();
            SplashScreenZallanex.Show(3000, "Runtime", "1.0", "Loading", null, null, System.Drawing.Color.Black, true);
            SplashScreenZallanex.ProgressStatus = 50;
            SplashScreenZallanex.CloseForm();
            Assert.True(closed.Wait(20000));
        }

        [Fact]
        public void SplashShowsTheStatusTextSet()
        {
            var closed = new ManualResetEventSlim();
            SplashScreenZallanex.OnSplashClose += () => closed.Set();
            SplashScreenZallanex.Show(3000, "Runtime", "1.0", "Loading", null, null, System.Drawing.Color.Black, true);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 50 ms until the form exists and has a window handle, which Invoke needs;
            // the assertion fails the test after 20 seconds.
            while (SplashScreenZallanex.FormRef == null || !SplashScreenZallanex.FormRef.IsHandleCreated)
            {
                Assert.True(watch.ElapsedMilliseconds < 20000);
                Thread.Sleep(50);
            }
            var form = SplashScreenZallanex.FormRef;
            SplashScreenZallanex.StatusText = "Loading project";
            // The label is read through Invoke so the control is touched only on its own UI
            // thread.
            Assert.Equal("Loading project", (string)form.Invoke(new System.Func<string>(() => form.Controls["labelStatusText"].Text)));
            SplashScreenZallanex.CloseForm();
            Assert.True(closed.Wait(20000));
        }
    }
}
