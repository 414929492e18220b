// Stand-in for MetroModernUI (MetroFramework), which no registry here serves: a plain form and a spinning arc.
using System.Drawing;
using System.Windows.Forms;

namespace MetroFramework.Forms
{
    public class MetroForm : Form
    {
        public bool Resizable
        {
            get { return FormBorderStyle == FormBorderStyle.Sizable; }
            set { FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle; }
        }
    }
}

namespace MetroFramework.Controls
{
    public class MetroProgressSpinner : Control
    {
        readonly Timer timer = new Timer { Interval = 30 };
        float angle;

        public MetroProgressSpinner()
        {
            DoubleBuffered = true;
            timer.Tick += (s, e) => { angle = (angle + Speed * 3) % 360; Invalidate(); };
            timer.Start();
        }

        public int Maximum { get; set; }
        public float Speed { get; set; } = 1;
        /// <summary>
        /// UseSelectable is stored and ignored in this stub, whereas in MetroFramework it decides
        /// whether the spinner can take focus.
        /// </summary>
        public bool UseSelectable { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            int size = System.Math.Min(Width, Height) - 8;
            using (var pen = new Pen(Color.FromArgb(0, 174, 219), 4))
                e.Graphics.DrawArc(pen, (Width - size) / 2, (Height - size) / 2, size, size, angle, 270);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
