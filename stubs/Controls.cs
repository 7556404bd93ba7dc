// Stand-in for the maker's shared controls (TM1.Screens.Shared, ControlsBase): the status bar's
// indicators, drawn plainly. Members called from other threads marshal with BeginInvoke.
using System;
using System.Drawing;
using System.Windows.Forms;
using TM1.Interfaces;

namespace ControlsBase
{
    public class TransparentPictureBox : PictureBox
    {
    }
}

namespace TM1.Screens.Shared
{
    public delegate void ClickedDelegate();

    internal static class UiThread
    {
        /// <summary>
        /// Runs the action on the thread of the nearest control that has a window: a hidden
        /// control has none yet (Mono's InvokeRequired is then false on any thread).
        /// </summary>
        public static void Run(Control control, Action action)
        {
            while (!control.IsHandleCreated && control.Parent != null)
                control = control.Parent;
            if (control.IsHandleCreated && control.InvokeRequired)
                control.BeginInvoke(action);
            else
                action();
        }
    }

    public enum BatteryStatusKind
    {
        Unknown,
        USB,
        Empty,
        Level_1,
        Level_2,
        Level_3,
        Level_4,
        Level_5
    }

    /// <summary>
    /// One indicator: its caption, a status colour, signal bars, a (flashing) count and a right border.
    /// </summary>
    public class ucComponent : UserControl
    {
        public enum ComponentKind
        {
            DriverMessage,
            GPS,
            Modem,
            SmartCard,
            Printer
        }

        private readonly Timer _flashTimer = new Timer();
        private ComponentKind _kind;
        private bool _showSignal;
        private bool _drawRightBorder;
        private ConnectionStatusType _status = ConnectionStatusType.NotAvailable;
        private bool _hasMessages;
        private int _signal;
        private int _count;
        private bool _countShown = true;

        public event ClickedDelegate Clicked;

        public ucComponent()
        {
            BackColor = Color.Black;
            DoubleBuffered = true;
            Running = true;
            _flashTimer.Tick += (s, e) => { _countShown = !_countShown; Invalidate(); };
        }

        public bool Running { get; set; }

        public int FlashCountIntervalMs { get; set; }

        public bool FlashCountEnabled
        {
            get { return _flashTimer.Enabled; }
            set
            {
                if (value)
                    _flashTimer.Interval = FlashCountIntervalMs;
                _flashTimer.Enabled = value;
                _countShown = true;
            }
        }

        public bool DrawRightBorder
        {
            get { return _drawRightBorder; }
            set { _drawRightBorder = value; Invalidate(); }
        }

        private void OnUiThread(Action action)
        {
            UiThread.Run(this, action);
        }

        public void SetKind(ComponentKind kind, bool showSignal)
        {
            _kind = kind;
            _showSignal = showSignal;
            Invalidate();
        }

        public void SetVisible(bool visible)
        {
            OnUiThread(() => Visible = visible);
        }

        public void SetWidth(int width)
        {
            Width = width;
        }

        public void SetStatus(ConnectionStatusType status)
        {
            SetStatus(status, false);
        }

        public void SetStatus(ConnectionStatusType status, bool hasMessages)
        {
            OnUiThread(() => { _status = status; _hasMessages = hasMessages; Invalidate(); });
        }

        public void SetCount(int count)
        {
            OnUiThread(() => { _count = count; Invalidate(); });
        }

        /// <summary>
        /// Follows the provider's status and signal while Running.
        /// </summary>
        public void SetSignalProvider(ISignalStrengthProvider provider)
        {
            provider.OnConnectionStatusChanged += status => { if (Running) SetStatus(status); };
            provider.OnSignalChanged += signal => { if (Running) OnUiThread(() => { _signal = signal; Invalidate(); }); };
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            var clicked = Clicked;
            if (clicked != null)
                clicked();
        }

        private static readonly string[] Captions = { "MSG", "GPS", "GPRS", "SC", "PRN" };

        private Color StatusColor()
        {
            switch (_status)
            {
                case ConnectionStatusType.Connected: return Color.LimeGreen;
                case ConnectionStatusType.Connecting:
                case ConnectionStatusType.ConnectedConnecting: return Color.Orange;
                case ConnectionStatusType.NotConnected:
                case ConnectionStatusType.Disconnected: return Color.Red;
                default: return Color.Gray;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            using (var brush = new SolidBrush(StatusColor()))
                g.FillEllipse(brush, Width / 2 - 10, 8, 20, 20);
            if (_hasMessages)
                g.DrawEllipse(Pens.White, Width / 2 - 12, 6, 24, 24);
            if (_showSignal)
            {
                for (var bar = 0; bar < 5; bar++)
                {
                    var height = 3 + bar * 3;
                    g.FillRectangle(bar < Math.Min(_signal, 5) ? Brushes.White : Brushes.DimGray, 6 + bar * 5, 48 - height, 4, height);
                }
            }
            if (_count > 0 && _countShown)
                g.DrawString(_count.ToString(), Font, Brushes.White, Width - 20, 34);
            g.DrawString(Captions[(int)_kind], Font, Brushes.White, 4, 54);
            if (_drawRightBorder)
                g.DrawLine(Pens.Gray, Width - 1, 0, Width - 1, Height);
        }
    }

    /// <summary>
    /// The battery: its level in five steps, USB power, empty or unknown.
    /// </summary>
    public class ucPowerStatus : UserControl
    {
        private BatteryStatusKind _kind = BatteryStatusKind.Unknown;

        public ucPowerStatus()
        {
            BackColor = Color.Black;
        }

        public void SetBatteryStatusKind(BatteryStatusKind kind)
        {
            UiThread.Run(this, () => { _kind = kind; Invalidate(); });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.DrawRectangle(Pens.White, 3, 10, Width - 7, Height - 20);
            if (_kind == BatteryStatusKind.USB)
                g.DrawString("USB", Font, Brushes.White, 0, Height / 2 - 6);
            else if (_kind == BatteryStatusKind.Unknown)
                g.DrawString("?", Font, Brushes.White, 5, Height / 2 - 6);
            else
            {
                var level = _kind - BatteryStatusKind.Empty; // 0 (empty) to 5
                var height = (Height - 24) * level / 5;
                g.FillRectangle(level <= 1 ? Brushes.Red : Brushes.LimeGreen, 5, Height - 12 - height, Width - 10, height);
            }
        }
    }
}
