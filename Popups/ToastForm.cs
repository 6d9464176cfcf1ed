/*
 * Shows a borderless 310×45 popup with a bold title that fades in on load, may close itself after
 * a set number of seconds, and closes whenever the host control it was given moves. The lifetime
 * timer started by the constructor closes the form on tick; hovering the title or panel stops it,
 * and leaving them or losing focus starts it again. CreateParams checks whether desktop
 * composition is on and stores the answer, which WndProc reads later to choose between a class
 * drop shadow and a DWM-drawn frame. Client-area hit tests are reported as caption hits, so the
 * form can be dragged.
 */
namespace Popups {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public class ToastForm : Form {
        private bool Drag;
        private int MouseX;
        private int MouseY;
        /// <summary>
        /// Only the length of this text matters: a message longer than it is attached as a tooltip
        /// on the title.
        /// </summary>
        private const string MAX_CHAR = "Sample Plugin has been installed to project Sample Plugin has been installed";
        private const int WM_NCHITTEST = 0x0084;
        private const int HTCLIENT = 0x0001;
        private const int HTCAPTION = 0x0002;
        /// <summary>
        /// Set when CreateParams is read at handle creation, and read by WndProc on each non-client
        /// paint.
        /// </summary>
        private bool m_aeroEnabled; 
        private const int CS_DROPSHADOW = 0x00020000;
        private const int WM_NCPAINT = 0x0085;
        private const int WM_ACTIVATEAPP = 0x001C;
        private Timer timer;
        private bool lifetime;
        private Control host;
        private Label t_title;
        private Timer timer1;
        private Timer timer2;
        private Panel panel2;

        bool isdark = false;
        public ToastForm(string title, string message, bool error, Point location, Control frm, int seconds, bool dark = false )
        {
            InitializeComponent();
            if(dark) {
                this.BackColor = Color.DimGray;
                this.t_title.ForeColor = SystemColors.ScrollBar;
                isdark = true;
            }
            this.host = frm;
            // Any move of the host closes the toast; Dispose removes this handler again.
            this.host.LocationChanged += boxlocationchange;
            this.ShowInTaskbar = false;
            this.timer = new Timer(this.components);
            // A value of -1 means no lifetime timer, so the toast stays until it is closed some
            // other way.
            if (seconds != -1)
            {
                this.lifetime = true;
                // Seconds to milliseconds, e.g. 2 gives 2000.
                this.timer.Interval = seconds * 1000;
                this.timer.Tick += this.Timer_Tick;
            }
            // Losing focus is treated like the pointer leaving, so the countdown resumes.
            this.LostFocus += this.t_title_MouseLeave;
            this.m_aeroEnabled = false;
            if (message.Length > MAX_CHAR.Length)
            {
                new System.Windows.Forms.ToolTip(this.components).SetToolTip(this.t_title, message);
            }
            this.t_title.Text = title;
            // Manual start position keeps the form at the given location when it is shown.
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Location = location;
            if (seconds != -1)
            {
                this.timer.Start();
            }
        }


        private void Timer_Tick(object sender, EventArgs e)
        {
            base.Close();
        }

        private void boxlocationchange(object sender, EventArgs e)
        {
            try
            {
                base.Close();
            }
            catch
            {
            }
        }

        private void label2_MouseHover(object sender, EventArgs e)
        {
        }

        private void label2_MouseLeave(object sender, EventArgs e)
        {
        }

        private void label2_Click(object sender, EventArgs e)
        {
            base.Opacity = 1.0;
            this.timer2.Start();
        }

        private void Toast_Load(object sender, EventArgs e)
        {
            // Starts invisible; timer1 then raises the opacity until the form is fully shown.
            base.Opacity = 0.0;
            this.timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Form.Opacity caps values above 1.0, so from 0 this goes to 0.8, then to 1.6 capped
            // at 1.0, and the timer stops on the second tick.
            base.Opacity += 0.8;
            if (base.Opacity == 1.0)
            {
                this.timer1.Stop();
            }
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            // From 1.0 this goes to 0.5 and then 0.0, so the form closes on the second tick.
            base.Opacity -= 0.5;
            if (base.Opacity == 0.0)
            {
                this.timer2.Stop();
                base.Close();
            }
        }

        private void t_title_MouseHover(object sender, EventArgs e)
        {
            // Pauses the auto-close while the pointer is over the toast, but only when a lifetime
            // was set.
            if (this.lifetime)
            {
                this.timer.Stop();
            }
        }

        private void t_title_MouseLeave(object sender, EventArgs e)
        {
            if (this.lifetime)
            {
                this.timer.Start();
            }
        }

        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        public static extern int DwmIsCompositionEnabled(ref int pfEnabled);
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        protected override CreateParams CreateParams
        {
            get
            {
                m_aeroEnabled = CheckAeroEnabled();
                CreateParams cp = base.CreateParams;
                // Without composition, the window class drop shadow stands in for the DWM frame
                // that WndProc sets up.
                if (!m_aeroEnabled)
                    cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }
        private bool CheckAeroEnabled()
        {
            // dwmapi.dll exists only on Windows NT 6 and later, so other systems skip the call and
            // report false.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT && System.Environment.OSVersion.Version.Major >= 6)
            {
                // Composition counts as on only when DWM writes 1 into the flag.
                int enabled = 0; DwmIsCompositionEnabled(ref enabled);
                return enabled == 1;
            }
            return false;
        }


        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_NCPAINT:
                    if (m_aeroEnabled)
                    {
                        var v = 2;
                        // Attribute 2 with value 2 sets the DWM non-client rendering policy to
                        // enabled, so DWM renders this borderless window's frame.
                        DwmSetWindowAttribute(this.Handle, 2, ref v, 4);
                        MARGINS margins = new MARGINS()
                        {
                            bottomHeight = 1,
                            leftWidth = 0,
                            rightWidth = 0,
                            topHeight = 0
                        };
                        // Extending the frame one pixel into the bottom of the client area lets
                        // DWM draw its shadow around the borderless window.
                        DwmExtendFrameIntoClientArea(this.Handle, ref margins);

                    }
                    break;
                default: break;
            }
            base.WndProc(ref m);
            // After default handling, a hit in the form's own client area is reported as the
            // caption, so dragging that surface moves the window.
            if (m.Msg == WM_NCHITTEST && (int)m.Result == HTCLIENT)
                m.Result = (IntPtr)HTCAPTION;
        }
        /// <summary>
        /// 积极阴影效果库的必须过程结构。
        /// </summary>
        public struct MARGINS                           // struct for box shadow  
        {
            /// <summary>
            /// Field order must stay left, right, top, bottom to match the native MARGINS layout
            /// passed by reference.
            /// </summary>
            public int leftWidth;
            public int rightWidth;
            public int topHeight;
            public int bottomHeight;
        }
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            // Unhooking from the host stops its later moves from calling Close on a disposed form.
            if (disposing && (this.host != null)) this.host.LocationChanged -= this.boxlocationchange;
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.t_title = new Label();
            this.timer1 = new Timer(this.components);
            this.timer2 = new Timer(this.components);
            this.panel2 = new Panel();
            this.panel2.SuspendLayout();
            base.SuspendLayout();
            this.t_title.BackColor = Color.FromArgb(64, 64, 64);
            this.t_title.Dock = DockStyle.Fill;
            this.t_title.Font = new Font("微软雅黑", 12f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.t_title.ForeColor = Color.White;
            this.t_title.Location = new Point(0, 0);
            this.t_title.Margin = new Padding(2, 0, 2, 0);
            this.t_title.Name = "t_title";
            this.t_title.Size = new Size(310, 45);
            this.t_title.TabIndex = 0;
            this.t_title.Text = "Title";
            this.t_title.TextAlign = ContentAlignment.MiddleLeft;
            this.t_title.MouseHover += this.t_title_MouseHover;
            this.t_title.MouseLeave += this.t_title_MouseLeave;
            this.timer1.Tick += this.timer1_Tick;
            this.timer2.Tick += this.timer2_Tick;
            this.panel2.Controls.Add(this.t_title);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Margin = new Padding(8, 8, 8, 8);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(310, 45);
            this.panel2.TabIndex = 5;
            this.panel2.MouseHover += this.t_title_MouseHover;
            this.panel2.MouseLeave += this.t_title_MouseLeave;
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Gainsboro;
            base.ClientSize = new Size(310, 45);
            base.Controls.Add(this.panel2);
            base.FormBorderStyle = FormBorderStyle.None;
            base.Margin = new Padding(2, 2, 2, 2);
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "ToastForm";
            base.StartPosition = FormStartPosition.Manual;
            this.Text = "Toast";
            base.Load += this.Toast_Load;
            this.panel2.ResumeLayout(false);
            base.ResumeLayout(false);
        }

    }
}
