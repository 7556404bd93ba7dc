using System.Windows.Forms;

namespace StatusDisplay
{
    public partial class UcLedSetMirror
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uiLight1 = new System.Windows.Forms.Panel();
            this.timerLed1 = new System.Windows.Forms.Timer(this.components);
            this.timerLed2 = new System.Windows.Forms.Timer(this.components);
            this.uiLight2 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // uiLight1
            //  
            this.uiLight1.BackColor = System.Drawing.Color.Black;
            this.uiLight1.Location = new System.Drawing.Point(2, 3);
            this.uiLight1.Name = "uiLight1";
            this.uiLight1.Size = new System.Drawing.Size(19, 16);
            // 
            // uiLight2
            // 
            this.uiLight2.BackColor = System.Drawing.Color.Black;
            this.uiLight2.Location = new System.Drawing.Point(24, 3);
            this.uiLight2.Name = "uiLight2";
            this.uiLight2.Size = new System.Drawing.Size(19, 16);
            // 
            // UcLedSetMirror
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(6)))), ((int)(((byte)(89)))));
            this.Controls.Add(this.uiLight2);
            this.Controls.Add(this.uiLight1);
            this.Name = "UcLedSetMirror";
            this.Size = new System.Drawing.Size(46, 22);
            
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components = null;
        private Panel uiLight1;
        private Timer timerLed1;
        private Timer timerLed2;
        private Panel uiLight2;
    }
}
