namespace StatusDisplay
{
    partial class frmMain
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.pbLogo = new System.Windows.Forms.PictureBox();
            this.pnlExternalDisplay = new System.Windows.Forms.Panel();
            this._uiLedSetMirror = new UcLedSetMirror();
            this.lblExtDisplay3 = new System.Windows.Forms.Label();
            this.lblExtDisplay2 = new System.Windows.Forms.Label();
            this.lblExtDisplay1 = new System.Windows.Forms.Label();
            this.ucPowerStatus = new TM1.Screens.Shared.ucPowerStatus();
            this.ucPrinter = new TM1.Screens.Shared.ucComponent();
            this.ucSmartCard = new TM1.Screens.Shared.ucComponent();
            this.ucModem = new TM1.Screens.Shared.ucComponent();
            this.ucGps = new TM1.Screens.Shared.ucComponent();
            this.ucMessaging = new TM1.Screens.Shared.ucComponent();
            this.lblPleaseWait = new System.Windows.Forms.Label();
            this.ucDateTime = new ucDateTime();
            this.pnlExternalDisplay.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbLogo
            // 
            this.pbLogo.Image = ((System.Drawing.Image)(resources.GetObject("pbLogo.Image")));
            this.pbLogo.Location = new System.Drawing.Point(5, 17);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new System.Drawing.Size(44, 44);
            this.pbLogo.Click += new System.EventHandler(this.pbLogo_Click);
            // 
            // pnlExternalDisplay
            // 
            this.pnlExternalDisplay.BackColor = System.Drawing.Color.Black;
            this.pnlExternalDisplay.Controls.Add(this._uiLedSetMirror);
            this.pnlExternalDisplay.Controls.Add(this.lblExtDisplay3);
            this.pnlExternalDisplay.Controls.Add(this.lblExtDisplay2);
            this.pnlExternalDisplay.Controls.Add(this.lblExtDisplay1);
            this.pnlExternalDisplay.Location = new System.Drawing.Point(50, 0);
            this.pnlExternalDisplay.Name = "pnlExternalDisplay";
            this.pnlExternalDisplay.Size = new System.Drawing.Size(306, 75);
            this.pnlExternalDisplay.Visible = false;
            this.pnlExternalDisplay.Click += new System.EventHandler(this.pnlExternalDisplay_Click);
            // 
            // _uiLedSetMirror
            // 
            this._uiLedSetMirror.Location = new System.Drawing.Point(379, 41);
            this._uiLedSetMirror.Name = "_uiLedSetMirror";
            this._uiLedSetMirror.Size = new System.Drawing.Size(42, 33);
            this._uiLedSetMirror.TabIndex = 5;
            this._uiLedSetMirror.Click += new System.EventHandler(this._uiLedSetMirror_Click);
            // 
            // lblExtDisplay3
            // 
            this.lblExtDisplay3.ForeColor = System.Drawing.Color.White;
            this.lblExtDisplay3.Location = new System.Drawing.Point(3, 44);
            this.lblExtDisplay3.Name = "lblExtDisplay3";
            this.lblExtDisplay3.Size = new System.Drawing.Size(382, 20);
            // 
            // lblExtDisplay2
            // 
            this.lblExtDisplay2.ForeColor = System.Drawing.Color.White;
            this.lblExtDisplay2.Location = new System.Drawing.Point(3, 24);
            this.lblExtDisplay2.Name = "lblExtDisplay2";
            this.lblExtDisplay2.Size = new System.Drawing.Size(382, 20);
            // 
            // lblExtDisplay1
            // 
            this.lblExtDisplay1.ForeColor = System.Drawing.Color.White;
            this.lblExtDisplay1.Location = new System.Drawing.Point(4, 4);
            this.lblExtDisplay1.Name = "lblExtDisplay1";
            this.lblExtDisplay1.Size = new System.Drawing.Size(382, 20);
            // 
            // ucPowerStatus
            // 
            this.ucPowerStatus.Location = new System.Drawing.Point(452, 0);
            this.ucPowerStatus.Name = "ucPowerStatus";
            this.ucPowerStatus.Size = new System.Drawing.Size(22, 75);
            this.ucPowerStatus.TabIndex = 9;
            this.ucPowerStatus.Visible = false;
            // 
            // ucPrinter
            // 
            this.ucPrinter.Location = new System.Drawing.Point(310, 0);
            this.ucPrinter.Name = "ucPrinter";
            this.ucPrinter.Size = new System.Drawing.Size(46, 75);
            this.ucPrinter.TabIndex = 14;
            this.ucPrinter.Visible = false;
            // 
            // ucSmartCard
            // 
            this.ucSmartCard.Location = new System.Drawing.Point(247, 0);
            this.ucSmartCard.Name = "ucSmartCard";
            this.ucSmartCard.Size = new System.Drawing.Size(46, 75);
            this.ucSmartCard.TabIndex = 13;
            this.ucSmartCard.Visible = false;
            // 
            // ucModem
            // 
            this.ucModem.Location = new System.Drawing.Point(185, 0);
            this.ucModem.Name = "ucModem";
            this.ucModem.Size = new System.Drawing.Size(46, 75);
            this.ucModem.TabIndex = 12;
            this.ucModem.Visible = false;
            // 
            // ucGps
            // 
            this.ucGps.Location = new System.Drawing.Point(122, 0);
            this.ucGps.Name = "ucGps";
            this.ucGps.Size = new System.Drawing.Size(46, 75);
            this.ucGps.TabIndex = 7;
            this.ucGps.Visible = false;
            // 
            // ucMessaging
            // 
            this.ucMessaging.Location = new System.Drawing.Point(59, 0);
            this.ucMessaging.Name = "ucMessaging";
            this.ucMessaging.Size = new System.Drawing.Size(46, 75);
            this.ucMessaging.TabIndex = 6;
            this.ucMessaging.Visible = false;
            // 
            // lblPleaseWait
            // 
            this.lblPleaseWait.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Regular);
            this.lblPleaseWait.ForeColor = System.Drawing.Color.White;
            this.lblPleaseWait.Location = new System.Drawing.Point(3, 0);
            this.lblPleaseWait.Name = "lblPleaseWait";
            this.lblPleaseWait.Size = new System.Drawing.Size(353, 75);
            this.lblPleaseWait.Text = "EMERGENCY REBOOT STARTED\r\nPLEASE WAIT...";
            this.lblPleaseWait.Visible = false;
            // 
            // ucDateTime
            // 
            this.ucDateTime.BackColor = System.Drawing.Color.Black;
            this.ucDateTime.ForeColor = System.Drawing.Color.White;
            this.ucDateTime.Location = new System.Drawing.Point(356, 0);
            this.ucDateTime.Name = "ucDateTime";
            this.ucDateTime.Size = new System.Drawing.Size(123, 75);
            this.ucDateTime.TabIndex = 0;
            this.ucDateTime.Click += new System.EventHandler(this.ucDateTime1_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(480, 75);
            this.ControlBox = false;
            this.Controls.Add(this.lblPleaseWait);
            this.Controls.Add(this.ucPowerStatus);
            this.Controls.Add(this.ucPrinter);
            this.Controls.Add(this.ucSmartCard);
            this.Controls.Add(this.ucModem);
            this.Controls.Add(this.pbLogo);
            this.Controls.Add(this.ucGps);
            this.Controls.Add(this.ucMessaging);
            this.Controls.Add(this.pnlExternalDisplay);
            this.Controls.Add(this.ucDateTime);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Location = new System.Drawing.Point(0, 725);
            this.Name = "frmMain";
            this.Text = "Status Display";
            this.TopMost = true;
            this.Click += new System.EventHandler(this.frmMain_Click);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Form_Closing);
            this.pnlExternalDisplay.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private ucDateTime ucDateTime;
        private System.Windows.Forms.PictureBox pbLogo;
        private UcLedSetMirror _uiLedSetMirror;
        private System.Windows.Forms.Panel pnlExternalDisplay;
        private System.Windows.Forms.Label lblExtDisplay3;
        private System.Windows.Forms.Label lblExtDisplay2;
        private System.Windows.Forms.Label lblExtDisplay1;
        private TM1.Screens.Shared.ucComponent ucMessaging;
        private TM1.Screens.Shared.ucComponent ucGps;
        private TM1.Screens.Shared.ucComponent ucModem;
        private TM1.Screens.Shared.ucComponent ucSmartCard;
        private TM1.Screens.Shared.ucComponent ucPrinter;
        private TM1.Screens.Shared.ucPowerStatus ucPowerStatus;
        private System.Windows.Forms.Label lblPleaseWait;
    }
}
