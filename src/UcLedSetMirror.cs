/*
 * Shows two on-screen lamps, the first green and the second red, driven through the ILedSet calls.
 * Each public call re-queues itself on the UI thread with BeginInvoke when needed, then sets a
 * panel's color and that lamp's Windows Forms timer. The lamp's flashing flag decides what a tick
 * does. While the flag is set, each tick toggles the lamp between black and its color. While it is
 * cleared, the next tick turns the lamp black and stops the timer, which is how SetOn gives a
 * timed-on lamp.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StatusDisplay
{
    public partial class UcLedSetMirror : UserControl, ILedSet
    {
        /// <summary>
        /// Read by the first lamp's tick handler to choose toggling or switching off; SetToFlash
        /// sets it.
        /// </summary>
        private bool _led1IsFlashing;
        private bool _led2IsFlashing;
        public UcLedSetMirror()
        {
            InitializeComponent();
            //set tick events
            timerLed1.Tick += timerLed1_Tick;
            timerLed2.Tick += timerLed2_Tick;
        }
        private void timerLed1_Tick(object sender, EventArgs e)
        {
            // control is no longer flashing?
            if (!_led1IsFlashing)
            {
                timerLed1.Enabled = false;
                uiLight1.BackColor = Color.Black;
            }
            else
            {
                // With the 250 ms interval from SetToFlash, one on/off cycle lasts 500 ms.
                if (uiLight1.BackColor == Color.Black)
                    uiLight1.BackColor = Color.Green;
                else
                    uiLight1.BackColor = Color.Black;
                
            }
        }
        private void timerLed2_Tick(object sender, EventArgs e)
        {
            // control is no longer flashing?
            if (!_led2IsFlashing)
            {
                timerLed2.Enabled = false; 
                uiLight2.BackColor = Color.Black;
            }
            else
            {
                if (uiLight2.BackColor == Color.Black)
                    uiLight2.BackColor = Color.Red;
                else
                    uiLight2.BackColor = Color.Black;

            }
        }
        /// <summary>
        /// Any number other than 1, such as 0 or 3, selects the second lamp; GetLed and GetColor
        /// follow the same rule.
        /// </summary>
        private Timer GetTimer(int number)
        {
            return number == 1 ? timerLed1 : timerLed2;
        }
        private Panel GetLed(int number)
        {
            return number == 1 ? uiLight1 : uiLight2;
        }
        private Color GetColor(int number)
        {
            return number == 1 ? Color.Green : Color.Red;
        }
        private delegate void SetOnDelegate(int ledNumber, TimeSpan durationOn);
        public void SetOn(int ledNumber, TimeSpan durationOn)
        {
            // make sure any scheduled flashing is stopped
            GetTimer(ledNumber).Enabled = false;
            
            if (InvokeRequired)
            {
                // Queues the same call on the UI thread and returns at once without waiting for
                // it.
                BeginInvoke(new SetOnDelegate(SetOn), ledNumber, durationOn);
                return;
            }
            // set the led on
            GetLed(ledNumber).BackColor = GetColor(ledNumber);

            GetTimer(ledNumber).Enabled = false;
            // A zero or negative duration leaves the lamp lit until another call. For example, 2
            // seconds gives a 2000 ms interval, and one tick later the lamp goes black.
            if (durationOn > TimeSpan.Zero)
            {
                if (ledNumber == 1)
                    _led1IsFlashing = false;
                if (ledNumber == 2)
                    _led2IsFlashing = false;
                // schedule the turning off
                GetTimer(ledNumber).Interval = (int)durationOn.TotalMilliseconds;
                GetTimer(ledNumber).Enabled = true;
            }
        }
        private delegate void SetOffDelegate(int ledNumber);
        public void SetOff(int ledNumber)
        {
            GetTimer(ledNumber).Enabled = false;
            if (InvokeRequired)
            {
                BeginInvoke(new SetOffDelegate(SetOff), ledNumber);
                return;
            }
            // turn the led off
            GetLed(ledNumber).BackColor = Color.Black;
        }

        private delegate void SetToFlashDelegate(int ledNumber);
        public void SetToFlash(int ledNumber)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new SetToFlashDelegate(SetToFlash), ledNumber);
                return;
            }
            // schedule a timer tick
            if (ledNumber == 1)
                _led1IsFlashing = true;
            if (ledNumber == 2)
                _led2IsFlashing = true;
            GetTimer(ledNumber).Interval = 250;
            GetTimer(ledNumber).Enabled = true;
        }

    }
}
