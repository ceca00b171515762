using System.Threading;
using SolviZa;
using Xunit;

namespace Parts.Tests
{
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
    }
}
