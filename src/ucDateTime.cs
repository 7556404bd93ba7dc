/*
 * Shows the current time and date, refreshed every 5 seconds by timer1. It switches to a departure
 * countdown layout once StartDepartureCountdown sets a future time. In countdown mode the
 * alternate labels and the picture box are shown, and the background and image are chosen from the
 * seconds left. Once the departure time passes, the control returns to the normal layout on that
 * same tick. DateTime.MinValue in _departureTime means no countdown is active.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TM1.AVL;

namespace StatusDisplay
{
    public partial class ucDateTime : UserControl
    {
        private static readonly Color _amber = Color.FromArgb(0xe7, 0xa8, 0x21);
        private static readonly Color _red = Color.FromArgb(0xe7, 0x49, 0x21);

        /// <summary>
        /// Loaded from embedded resources in the constructor. A load failure is swallowed and
        /// leaves that bitmap and the later ones null; Dispose releases whichever were loaded.
        /// </summary>
        private Bitmap _noentry, _12, _3, _6, _9;
        private DateTime _departureTime = DateTime.MinValue;

        public ucDateTime()
        {
            InitializeComponent();

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StatusDisplay.Resources.clock_countdown_12.png"))
                    _12 = new Bitmap(stream);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StatusDisplay.Resources.clock_countdown_3.png"))
                    _3 = new Bitmap(stream);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StatusDisplay.Resources.clock_countdown_6.png"))
                    _6 = new Bitmap(stream);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StatusDisplay.Resources.clock_countdown_9.png"))
                    _9 = new Bitmap(stream);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StatusDisplay.Resources.clock_countdown_noentry.png"))
                    _noentry = new Bitmap(stream);
            }
            catch { }

            // The interval is in milliseconds. The first update happens on the first tick, so the
            // designer placeholder text shows for up to 5 seconds.
            timer1.Interval = 5000;
            timer1.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            DateTime dt = DateTime.Now;
            if (_departureTime != DateTime.MinValue)
            {
                if (_departureTime > dt)
                {
                    lblTime2.Visible = lblDate2.Visible = lblDeparture.Visible = pictureBox1.Visible = true;
                    lblTime.Visible = lblDate.Visible = false;
                    // Truncated to whole seconds. For example, 40.7 s left gives 40, which is
                    // under 45, so the background is amber with _3. At 60 s or more the background
                    // is red with _noentry.
                    int secTillDep = (int) ((_departureTime - dt).TotalSeconds);
                    if (secTillDep < 15)
                    {
                        SetColor(_amber);
                        pictureBox1.Image = _9;
                    }
                    else if (secTillDep < 30)
                    {
                        SetColor(_amber);
                        pictureBox1.Image = _6;
                    }
                    else if (secTillDep < 45)
                    {
                        SetColor(_amber);
                        pictureBox1.Image = _3;
                    }
                    else if (secTillDep < 60)
                    {
                        SetColor(_amber);
                        pictureBox1.Image = _12;
                    }
                    else
                    {
                        SetColor(_red);
                        pictureBox1.Image = _noentry;
                    }                    
                    pictureBox1.Refresh();
                    lblTime2.Text = dt.ToString("HH:mm");
                    lblDate2.Text = dt.ToString("d MMM");
                    lblTime2.Update();
                    lblDate2.Update();
                }
                else
                {
                    // Clearing the departure time lets the check below redraw the normal time and
                    // date on this same tick.
                    _departureTime = DateTime.MinValue;
                    SetColor(Color.Black);
                    lblTime2.Visible = lblDate2.Visible = lblDeparture.Visible = pictureBox1.Visible = false;
                    lblTime.Visible = lblDate.Visible = true;
                }
            }
            if (_departureTime == DateTime.MinValue)
            {
                // NB Redrawing time every 5 seconds helps clear away the clear the 
                // ghost effect crated by the HR backlight module. This seems to leave
                // a ghosting effect in its update region that takes some time to clear.
                lblTime.Text = dt.ToString("HH:mm");
                lblDate.Text = dt.ToString("d MMM");                
                lblTime.Update();
                lblDate.Update();
            }
        }

        public void StartDepartureCountdown(DateTime departureTime)
        {
            // A time that has already passed is cleared on the next tick without the countdown
            // being shown.
            _departureTime = departureTime;
            lblDeparture.Text = departureTime.ToString("HH:mm");
        }

        private void SetColor(Color cl)
        {
            // lblTime and lblDate are not recolored; they are visible only when no countdown is
            // running.
            this.BackColor = lblTime2.BackColor = lblDeparture.BackColor = lblDate2.BackColor = pictureBox1.BackColor = cl;
        }
    }
}
