/*
 * Draws its own progress bar instead of the system look. The filled part is a solid block of
 * ProgressBarColor, sized to Value's share of Maximum. A border in the same color goes around the
 * whole control.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace SolviZa
{
    [ComVisible(true)]
    public class SmoothProgressBar : ProgressBar
    {

        public SmoothProgressBar()
        {
            // UserPaint sends all drawing to OnPaint. AllPaintingInWmPaint and double buffering
            // draw the erase and the frame together off-screen, which avoids flicker.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

        }


        private Rectangle _GradientRectangle = new Rectangle();
        private Rectangle _TextRectangle = new Rectangle();
           
        protected override void OnPaint(PaintEventArgs e)
        {   
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.ResizeRedraw, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            // Fill width scales Value to the control width: Value 40, Maximum 100 and Width 621
            // give 248 pixels.
            _GradientRectangle.Width = ((int)(((double)this.Value / (double)this.Maximum) * (double)this.Width));
            _GradientRectangle.Height = this.Height;
            
            _TextRectangle.X = this.Location.X + 1;
            _TextRectangle.Y = this.Location.Y + 2;

            Brush Gradient = null;
            Color BorderColor;
            Color ProgressColor;

            // LinearGradientBrush rejects a rectangle of zero width or height, so at Value 0 no
            // brush is made and no fill is drawn. Both brush colors are equal, so the fill is
            // solid.
            if (_GradientRectangle.Width > 0 && _GradientRectangle.Height > 0)
                Gradient = new System.Drawing.Drawing2D.LinearGradientBrush(_GradientRectangle, ProgressBarColor, ProgressBarColor, System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
            BorderColor = ProgressBarColor;
            ProgressColor = ProgressBarColor;

            // draw a box for the status
            Pen pen = new Pen(BorderColor, 0);

            Rectangle rect = new Rectangle(0, 0, (this.Width - 2), (this.Height));

            // fill in the status
            if (Gradient != null)
            {
                e.Graphics.FillRectangle(Gradient, _GradientRectangle);
                Gradient.Dispose();
            }

            // The border is drawn after the fill so it stays visible on top. A pen width of 0
            // draws a one-pixel line.
            e.Graphics.DrawRectangle(pen, rect);
            pen.Dispose();
        }

        #region props

        private Color _ProgressBarColor;
        public Color ProgressBarColor
        {
            get
            {
                return _ProgressBarColor;
            }
            set
            {
                _ProgressBarColor = value;
            }
        }

        #endregion
    }
}
