/*
 * Shows display commands on WinForms labels: DecodeCommand routes "ClearAll" and pipe-delimited
 * "SetNextStop" strings to the setters and shows any other text in the first label. Labels are
 * positional, with index 0 the stop name, 1 the approaching flag and 2 the description, so at
 * least three are needed.
 */
using Interfaces.Screens;
using System.Collections.Generic;
using System.Windows.Forms;

namespace StatusDisplay
{
    public class StatusDisplayExternalDisplay : IExternalDisplayCoordinator
    {
        private List<Label> _labels = new List<Label>();

        public StatusDisplayExternalDisplay(IEnumerable<Label> labels)
        {
            _labels.AddRange(labels);
        }

        public void DecodeCommand(string serialized)
        {
            if (serialized.StartsWith("ClearAll"))
            {
                ClearAll();
                return;
            }
            if (serialized.StartsWith("SetNextStop"))
            {
                // The expected form is "SetNextStop|name|description|true"; fewer than four fields
                // or a non-boolean flag makes this throw.
                var parts = serialized.Split('|');
                SetNextStop(parts[1], parts[2], bool.Parse(parts[3]));
                return;
            }
            // Unknown commands blank every label before showing the raw text.
            ClearAll();
            _labels[0].Text = serialized;
        }

        public void ClearAll()
        {
            foreach (var label in _labels)
            {
                label.Text = "";
            }
        }

        public void SetNextStop(string commonName, string descriptionText, bool isApproaching)
        {
            _labels[0].Text = commonName;
            _labels[2].Text = descriptionText;
            SetIsApproachingNextStop(isApproaching);
        }

        public void SendCommand(ExternalDisplayCommand externalDisplayCommand)
        {
        }

        public void SetIsApproachingNextStop(bool isApproaching)
        {
            _labels[1].Text = isApproaching ? "Approaching" : "";
        }

        public void Shutdown()
        {
        }
    }
}
