using System.Windows.Forms;

namespace SolviZa
{
    partial class SplashScreenZallanex
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelStatusText = new System.Windows.Forms.Label();
            this.labelName = new System.Windows.Forms.Label();
            this.labelActivityLabel = new System.Windows.Forms.Label();
            this.pictureBoxSplashBrand = new System.Windows.Forms.PictureBox();
            this.smoothProgressBar1 = new SmoothProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSplashBrand)).BeginInit();
            this.SuspendLayout();
            // 
            // labelVersion
            // 
            this.labelVersion.BackColor = System.Drawing.Color.Transparent;
            this.labelVersion.Font = new System.Drawing.Font("Arial Rounded MT Bold", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersion.ForeColor = System.Drawing.Color.FromArgb(196, 38, 84);
            this.labelVersion.Location = new System.Drawing.Point(525, 149);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(81, 31);
            this.labelVersion.TabIndex = 15;
            this.labelVersion.Text = "V?x.x?";
            // 
            // labelStatusText
            // 
            this.labelStatusText.AutoSize = true;
            this.labelStatusText.BackColor = System.Drawing.Color.Transparent;
            this.labelStatusText.Location = new System.Drawing.Point(21, 497);
            this.labelStatusText.Name = "labelStatusText";
            this.labelStatusText.Size = new System.Drawing.Size(0, 16);
            this.labelStatusText.TabIndex = 17;
            // 
            // labelName
            // 
            this.labelName.BackColor = System.Drawing.Color.Transparent;
            this.labelName.Font = new System.Drawing.Font("Arial Rounded MT Bold", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelName.ForeColor = System.Drawing.Color.FromArgb(196, 38, 84);
            this.labelName.Location = new System.Drawing.Point(311, 149);
            this.labelName.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(217, 31);
            this.labelName.TabIndex = 14;
            this.labelName.Text = "?SoftwareName?";
            this.labelName.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // labelActivityLabel
            // 
            this.labelActivityLabel.AutoSize = true;
            this.labelActivityLabel.BackColor = System.Drawing.Color.Transparent;
            this.labelActivityLabel.Location = new System.Drawing.Point(17, 210);
            this.labelActivityLabel.Name = "labelActivityLabel";
            this.labelActivityLabel.Size = new System.Drawing.Size(0, 16);
            this.labelActivityLabel.TabIndex = 19;
            // 
            // pictureBoxSplashBrand
            // 
            this.pictureBoxSplashBrand.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxSplashBrand.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pictureBoxSplashBrand.Image = global::AboutBox.Properties.Resources.logoaboutbox;
            this.pictureBoxSplashBrand.Location = new System.Drawing.Point(548, 408);
            this.pictureBoxSplashBrand.Name = "pictureBoxSplashBrand";
            this.pictureBoxSplashBrand.Size = new System.Drawing.Size(80, 24);
            this.pictureBoxSplashBrand.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBoxSplashBrand.TabIndex = 12;
            this.pictureBoxSplashBrand.TabStop = false;
            // 
            // smoothProgressBar1
            // 
            this.smoothProgressBar1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(183)))), ((int)(((byte)(219)))), ((int)(((byte)(153)))));
            this.smoothProgressBar1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(98)))), ((int)(((byte)(100)))), ((int)(((byte)(105)))));
            this.smoothProgressBar1.Location = new System.Drawing.Point(7, 391);
            this.smoothProgressBar1.Maximum = 100;
            this.smoothProgressBar1.Minimum = 0;
            this.smoothProgressBar1.Name = "smoothProgressBar1";
            this.smoothProgressBar1.ProgressBarColor = System.Drawing.Color.FromArgb(((int)(((byte)(79)))), ((int)(((byte)(166)))), ((int)(((byte)(0)))));
            this.smoothProgressBar1.Size = new System.Drawing.Size(621, 11);
            this.smoothProgressBar1.TabIndex = 18;
            this.smoothProgressBar1.Value = 0;
            // 
            // SplashScreenZallanex
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(635, 444);
            this.Controls.Add(this.labelActivityLabel);
            this.Controls.Add(this.smoothProgressBar1);
            this.Controls.Add(this.labelStatusText);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.pictureBoxSplashBrand);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SplashScreenZallanex";
            this.Padding = new System.Windows.Forms.Padding(11, 0, 0, 25);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Splash";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SplashScreenZallanex_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSplashBrand)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Timer timer;
        private Label labelVersion;
        private Label labelStatusText;
        private SmoothProgressBar smoothProgressBar1;
        private Label labelName;
        private Label labelActivityLabel;
        private PictureBox pictureBoxSplashBrand;
        private System.Windows.Forms.Timer fadetimer;
        /// <summary>
        /// These statics are shared by every instance and are filled by Show before the splash
        /// thread builds the form, so each form uses the values current when it was constructed.
        /// </summary>
        private static double _fade;
        private static int _fadetimerinterval;
        private static string _softwareName;
        private static string _softwareVersion;
        private static string _activityText;
        private static bool _progressBarOn;
        private static int _splashTimeout;
        private static int _timeout;
        private static SplashScreenZallanex _splashScreen;
        private int fadeTimerInterval;
        /// <summary>
        /// These are counts of fade-timer ticks. With a 30 ms interval, minTick is 2000 / 30 = 66,
        /// and a 3000 ms timeout gives a maxTick of 100.
        /// </summary>
        private int minTick;
        private int maxTick;
        private int tickCount;
        private double opacityIncrement;
        /// <summary>
        /// This is the opacity step per fade tick. At 0.05 and 30 ms, a full fade takes about 20
        /// ticks, roughly 600 ms.
        /// </summary>
        private double absOpacityIncrement = 0.05;
    }
}
