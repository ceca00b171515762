/*
 * Shows a fading splash window on its own thread, driven through static members. Show stores the
 * texts, images, colors and timeout in static fields, then starts a background STA thread that
 * runs a new form. The constructor copies those fields onto the controls and starts a 30 ms fade
 * timer. Each tick fades the window in, and after about two seconds allows a close. It fades out
 * when CloseForm asks or the timeout runs out, then closes the form. FormClosed clears the shared
 * state and raises OnSplashClose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace SolviZa
{
    public enum ButtonStatus : byte
    {
        ButtonEnable = 0x01,
        ButtonDisable = 0x02,
        ButtonInvisible = 0x03,
        ButtonVisible = 0x04
    }

    public partial class SplashScreenZallanex : Form
    {
        /// <summary>
        /// _icone is painted stretched behind the controls. When _brandLabel is set, it replaces
        /// the designer's logo in the picture box.
        /// </summary>
        private static System.Drawing.Image _icone = null;
        private static System.Drawing.Image _brandLabel = null;
        private static System.Drawing.Color _backgroundColor = Color.FromArgb(0, 149, 48);
        private static Color TitleForeColor = Color.White;
        private static Color TextForeColor = Color.Black;

        private static string statusText = null;
        private static Thread _splashthread = null;
        private static bool _showDialogBox = false;

        /// <summary>
        /// Both flags are shared between CloseForm on the caller's thread and the fade timer on the
        /// splash thread. requestClosing records that a close was asked for. allowClosing records
        /// that the timer is inside the window where a close may start at once.
        /// </summary>
        private static bool requestClosing = false;
        private static bool allowClosing = false;        

        public delegate void RegisteredHandler();
        public static event RegisteredHandler OnSplashClose;

        public delegate bool SetProgressStatusDelegate(int value);
        public delegate void SetStatusInfoDelegate(string newStatusInfo);

        internal SplashScreenZallanex()
        {
            InitializeComponent();
            labelName.Text = (_softwareName);
            Text = (_softwareName);
            labelActivityLabel.Text = (_activityText);
            labelVersion.Text = (_softwareVersion);
            if (_brandLabel != null)
                pictureBoxSplashBrand.Image = _brandLabel;

            if (_progressBarOn == false)
                smoothProgressBar1.Visible = false;
            // With Color.Empty, LightGray becomes both the background and the transparency key.
            // Those pixels turn see-through, leaving only the image and controls.
            if (Color.Empty == _backgroundColor)
            {
                TransparencyKey = Color.LightGray;
                BackColor = Color.LightGray;
            }
            else
            {
                BackColor = _backgroundColor;
            }

            labelName.ForeColor = TitleForeColor;
            labelVersion.ForeColor = TextForeColor;
            labelStatusText.ForeColor = TextForeColor;
            labelActivityLabel.ForeColor = TextForeColor;
            timer = new System.Windows.Forms.Timer();
            opacityIncrement = absOpacityIncrement;
            fadetimer = new System.Windows.Forms.Timer();

            tickCount = 0;

            fadeTimerInterval = 30;

            fadetimer.Interval = fadeTimerInterval;
            // minTick is 2000 / 30 = 66. A 3000 ms timeout gives maxTick 100. So a requested close
            // can start on ticks 67 to 99, and a fade-out is forced from tick 101.
            minTick = 2000 / fadeTimerInterval;
            maxTick = _splashTimeout / fadeTimerInterval;
            fadetimer.Tick += new EventHandler(fadeTimerHandler);
            fadetimer.Start();
            // The form starts invisible. The timer raises its opacity by 0.05 per tick, so it
            // takes about twenty ticks to become fully visible.
            Opacity = 0.0;
            TopLevel = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Image in the splashScreen
        /// </summary>
        public static void SetImage(Image image)
        {
            SplashScreenZallanex splash = _splashScreen;
            if (splash != null)
            {
                // Off the splash thread, the change is handed over with BeginInvoke and the call
                // does not wait. Nothing happens when no splash exists.
                if (splash.InvokeRequired)
                {
                    splash.BeginInvoke(new MethodInvoker(delegate { splash.pictureBoxSplashBrand.Image = image; }));
                }
                else
                {
                    splash.pictureBoxSplashBrand.Image = image;
                }
            }
        }

        /// <summary>
        /// Title color
        /// </summary>
        public static void SetTitleForeColor(Color color)
        {
            TitleForeColor = color;
        }


        /// <summary>
        /// Text Color
        /// </summary>
        public static void SetTextForeColor(Color color)
        {
            TextForeColor = color;
        }

        /// <summary>
        /// Set the progress status
        /// </summary>
        public bool SetProgressStatus(int value)
        {
            // Called from another thread, the update is queued and false is returned before the
            // value is set. Only a call on the splash thread returns true. Value must lie within
            // the bar's Minimum and Maximum (0 to 100), or ProgressBar throws
            // ArgumentOutOfRangeException.
            if (InvokeRequired)
            {
                BeginInvoke(new SetProgressStatusDelegate(SetProgressStatus), new object[] { value });
            }
            else
            {
                if (_splashScreen != null)
                {
                    _splashScreen.smoothProgressBar1.ProgressBarColor = Color.FromArgb(79, 166, 0);
                    _splashScreen.smoothProgressBar1.Value = value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Show the splash screen. Set ProgressStatus to change state of the Progress bar
        /// </summary>
        /// <param name="timeout">Milliseconds to show splash screen (at least 3000).</param>
        /// <param name="SoftwareName">Name of the software.</param>
        /// <param name="VersionValue">Version text.</param>
        /// <param name="ActivityText">Activity text.</param>
        /// <param name="Icone">Background image.</param>
        /// <param name="BrandLabel">Brand image.</param>
        /// <param name="BackgroundColor">Background color (Color.Empty for transparent).</param>
        /// <param name="ProgressBarOn">Show the progress bar.</param>
        public static bool Show(int timeout, string SoftwareName, string VersionValue, string ActivityText, Image Icone, Image BrandLabel, Color BackgroundColor, bool ProgressBarOn)
        {
            double DefaultFade = 0.05;
            int DefaultFadetimerInterval = 35;
            StatusText = "";

            // Null arguments keep the values from an earlier call. The background color is always
            // replaced.
            if (SoftwareName != null) _softwareName = SoftwareName;
            if (VersionValue != null) _softwareVersion = VersionValue;
            if (ActivityText != null) _activityText = ActivityText;
            if (Icone != null) _icone = Icone;
            if (BrandLabel != null) _brandLabel = BrandLabel;
            _backgroundColor = BackgroundColor;
               
            
            // Timeouts of 3000 ms or less become 3000: 2500 gives 3000, while 5000 stays 5000.
            if (timeout > 3000 )
            {
                _splashTimeout = timeout;
            }
            else
            {
                _splashTimeout = 3000;
            }
            _progressBarOn = ProgressBarOn;
            Showasyncsplash(_splashTimeout, DefaultFade, DefaultFadetimerInterval);
            return true;
        }

        /// <summary>
        /// Synchronized locks the class for the whole call, so two callers cannot both pass the
        /// requestClosing check. Before the closing window opens, only the flag is set. The timer
        /// then starts the fade-out once tickCount passes minTick.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void CloseForm()
        {
            if (_splashthread == null)
                return;
            if (requestClosing)
                return;
            requestClosing = true;
            if (allowClosing && _splashScreen != null && !_splashScreen.IsDisposed)
                _splashScreen.StartFadeOut();
        }

        public static void Showasyncsplash(int timeout, double fade, int fadertimerinterval)
        {
            _timeout = timeout;
            _fade = fade;
            _fadetimerinterval = fadertimerinterval;
            // The fade settings are stored even when a splash already exists, but no second form
            // is started.
            if (_splashScreen != null)
                return; // don't show it twice then

            allowClosing = false;
            requestClosing = false;

            _splashthread = new Thread(ShowSplash);
            // A background thread does not keep the process alive. WinForms needs a
            // single-threaded apartment for its message loop.
            _splashthread.IsBackground = true;
            _splashthread.SetApartmentState(ApartmentState.STA);
            _splashthread.Start();
        }

        public static void closeAsyncSplash()
        {
            if (_splashScreen != null && !_splashScreen.IsDisposed)
            {
                // Only the sign of _fade changes here. Clearing the references makes later setters
                // and CloseForm do nothing for this form.
                if (_fade > 0)
                {
                    _fade = -_fade;  // make it fade the other way
                }
            }
            _splashthread = null;
            _splashScreen = null;
        }

        public static void ShowSplash()
        {
            // _splashScreen is assigned on the splash thread, so just after Show returns it may
            // still be null, and setters are then ignored. Application.Run blocks this thread
            // until the form closes.
            _splashScreen = new SplashScreenZallanex();
            System.Windows.Forms.Application.Run(_splashScreen);
        }

        /// <summary>
        /// ProgressStatus in percentage. Minimum = 0 , Maximum = 100
        /// </summary>
        public static int ProgressStatus
        {
            get { return _splashScreen != null ? _splashScreen.smoothProgressBar1.Value : 0; }
            set { if (_splashScreen != null) 
            { _splashScreen.SetProgressStatus(value); } 
            }
        }

        /// <summary>
        /// StatusText to present
        /// </summary>
        public static string StatusText
        {
            get { return statusText; }
            // The text is kept even when no splash exists. SetStatusInfo moves the label update
            // onto the splash thread.
            set { statusText = value; if (_splashScreen != null) { _splashScreen.SetStatusInfo(value); } }
        }


        /// <summary>
        /// Reference to the actual Form
        /// </summary>
        public static System.Windows.Forms.Form FormRef
        {
            get
            {
                return _splashScreen;
            }
        }

        /// <summary>
        /// An empty OnPaint leaves only the background drawn; the labels and the progress bar paint
        /// themselves.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pea)
        {
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {           
            base.OnPaintBackground(e);
            if (_icone != null)
            {
                // The image is stretched to the full form size, over the BackColor fill done by
                // the base call.
                e.Graphics.DrawImage(_icone, 0, 0, Width, Height);
            }

        }
        

        private void SetStatusInfo(string newStatusInfo)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new SetStatusInfoDelegate(SetStatusInfo), new object[] { newStatusInfo });
            }
            else
            {
                labelStatusText.Text = newStatusInfo;
            }
        }

        private void closeSplash(Object myObject, EventArgs myEventArgs)
        {
            timer.Stop();
            Close();
        }

        private void StartFadeOut()
        {
            // A negative step makes each later tick lower the opacity. The sign check keeps
            // repeated calls from turning it back into a fade-in.
            if (opacityIncrement > 0)
                opacityIncrement = -opacityIncrement;
        }

        private void fadeTimerHandler(Object myObject, EventArgs myEventArgs)
        {
            tickCount++;

            // A close requested before the window opened starts its fade-out here.
            if (tickCount > minTick && tickCount < maxTick)
            {
                allowClosing = true;
                if (requestClosing && opacityIncrement > 0)
                    StartFadeOut();
            }

            // With 0.05 steps the fade-in stops at 0.95, because one more step would not stay
            // below 1. This line snaps the window to full opacity.
            if (!requestClosing && Opacity >= 0.95)
                Opacity = 1.0;

            // Past maxTick the splash fades out even if CloseForm was never called. Setting
            // requestClosing makes a later CloseForm return at once.
            if (tickCount > maxTick && !requestClosing)
            {
                requestClosing = true;
                allowClosing = false;
                StartFadeOut();
            }
            
            if (Opacity + opacityIncrement < 1)
            {
                Opacity += opacityIncrement;
            }
            
            // Fading from 1.0 at 0.05 per tick takes about twenty ticks, roughly 600 ms. Once
            // opacity drops below one step, the timer stops and the form closes.
            if (Opacity < absOpacityIncrement)
            {
                fadetimer.Stop();
                Opacity = 0;
                Close();
            }
        }

        #region FormEvents

        private void SplashScreen_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While _showDialogBox is set, every close is cancelled. Otherwise a positive _fade is
            // flipped negative and that close is cancelled, so only a close with a negative _fade
            // goes through.
            if (_showDialogBox)
            {
                e.Cancel = true;
                return;
            }
            if (_fade > 0 )
            {
                _fade = -_fade;
                e.Cancel = true;            
            }
        }

        private void SplashScreenZallanex_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Resetting the shared fields lets a later Show start a new splash, since
            // Showasyncsplash returns early while _splashScreen is set. OnSplashClose subscribers
            // then run on the splash thread.
            allowClosing = false;
            _splashthread = null;
            _splashScreen = null;
            requestClosing = false;

            if (OnSplashClose != null)
            {
                OnSplashClose();
            }
        }

        #endregion
    }
}
