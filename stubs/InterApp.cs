// Stand-in for Evrevex.InterApp and TM1.Packet: the messages between TM1 and SD. A message is
// ASCII "Kind|data" in the P2P queue TM1ToSD (TM1 to SD) or SDToTM1 (SD to TM1).
using System;
using System.Text;
using Logging;
using OpenNETCF.WindowsCE.Messaging;
using TM1.Packet;

namespace TM1.Packet
{
    public enum AppKind
    {
        TM1,
        SD
    }

    public enum MessageKind
    {
        // TM1 to SD
        SDInit,
        SDShutDown,
        SDIsShuttingDown,
        SDNotificationIndicator,
        SDRequestAutosense,
        SDCyclePrinterLog,
        SDPrinterStatus,
        SDPower,
        SDExternalIndicator,
        SDResetSpoof,
        SDDepartureCountdown,
        SDPreSuspend,
        SDOnResume,
        SDOnResumeForDevice,
        SDModemConnectionHint,
        // SD to TM1
        ScreenTouched,
        Autosense,
        SuspendPreparationsComplete,
        CloseAllSockets,
        AppEnding
    }
}

namespace Evrevex.InterApp
{
    public delegate void InterAppMessageHandler(MessageKind messageKind, AppKind fromApp, string data);

    public static class InterAppCommsHelper
    {
        private const int MaxMessageLength = 4096;
        private static readonly Logger Log = LogManager.GetLogger("InterApp");

        public static readonly Tm1Reader FromTm1Reader = new Tm1Reader();
        public static readonly SdWriter FromSdWriter = new SdWriter();

        public static void CloseSd()
        {
            FromTm1Reader.Close();
            FromSdWriter.Close();
        }

        public class Tm1Reader
        {
            private readonly P2PMessageQueue _queue;

            public event InterAppMessageHandler MessageReceived;

            internal Tm1Reader()
            {
                _queue = new P2PMessageQueue(true, "TM1ToSD", MaxMessageLength, 100, e => Log.Error("TM1ToSD queue", e));
                _queue.DataOnQueueChanged += OnData;
            }

            private void OnData(object sender, EventArgs e)
            {
                var message = new Message();
                if (_queue.Receive(message) != ReadWriteResult.OK)
                    return;
                var text = Encoding.ASCII.GetString(message.MessageBytes).TrimEnd('\r', '\n');
                var bar = text.IndexOf('|');
                var kindText = bar < 0 ? text : text.Substring(0, bar);
                var data = bar < 0 ? string.Empty : text.Substring(bar + 1);
                MessageKind kind;
                if (!Enum.TryParse(kindText, false, out kind) || kind.ToString() != kindText)
                {
                    Log.Error("Unknown inter app message kind: " + kindText);
                    return;
                }
                try
                {
                    var handler = MessageReceived;
                    if (handler != null)
                        handler(kind, AppKind.TM1, data);
                }
                catch (Exception ex)
                {
                    Log.Error("FAIL handling inter app message " + text, ex);
                }
            }

            internal void Close()
            {
                _queue.Close();
            }
        }

        public class SdWriter
        {
            private readonly P2PMessageQueue _queue = new P2PMessageQueue(false, "SDToTM1", MaxMessageLength, 100, null);

            private void Send(MessageKind kind, string data)
            {
                _queue.Send(new Message(Encoding.ASCII.GetBytes(kind + "|" + data)));
            }

            public void SendScreenTouched(string data)
            {
                Send(MessageKind.ScreenTouched, data);
            }

            public void SendAutosense(string data)
            {
                Send(MessageKind.Autosense, data);
            }

            public void SendSuspendPreparationsComplete()
            {
                Send(MessageKind.SuspendPreparationsComplete, null);
            }

            public void SendCloseAllSockets()
            {
                Send(MessageKind.CloseAllSockets, null);
            }

            public void SendAppEnding()
            {
                Send(MessageKind.AppEnding, null);
            }

            internal void Close()
            {
                _queue.Close();
            }
        }
    }
}
