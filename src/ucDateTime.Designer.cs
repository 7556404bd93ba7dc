namespace StatusDisplay
{
    partial class ucDateTime
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                foreach (var bitmap in new[] { _noentry, _12, _3, _6, _9 })
                {
                    if (bitmap != null)
                        bitmap.Dispose();
                }
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblTime = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lblDate = new System.Windows.Forms.Label();
            this.pictureBox1 = new ControlsBase.TransparentPictureBox();
            this.lblTime2 = new System.Windows.Forms.Label();
            this.lblDeparture = new System.Windows.Forms.Label();
            this.lblDate2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTime
            // 
            this.lblTime.BackColor = System.Drawing.Color.Black;
            this.lblTime.Font = new System.Drawing.Font("Tahoma", 26F, System.Drawing.FontStyle.Regular);
            this.lblTime.ForeColor = System.Drawing.Color.White;
            this.lblTime.Location = new System.Drawing.Point(14, 2);
            this.lblTime.Name = "lblTime";
            this.lblTime.Size = new System.Drawing.Size(106, 40);
            this.lblTime.Text = "00:00";
            this.lblTime.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lblDate
            // 
            this.lblDate.BackColor = System.Drawing.Color.Black;
            this.lblDate.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.lblDate.ForeColor = System.Drawing.Color.FromArgb(204, 204, 204);
            this.lblDate.Location = new System.Drawing.Point(14, 44);
            this.lblDate.Name = "lblDate";
            this.lblDate.Size = new System.Drawing.Size(101, 22);
            this.lblDate.Text = "1 Jan";
            this.lblDate.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(6, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(43, 43);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.Visible = false;
            // 
            // lblTime2
            // 
            this.lblTime2.BackColor = System.Drawing.Color.Black;
            this.lblTime2.Font = new System.Drawing.Font("Tahoma", 20F, System.Drawing.FontStyle.Regular);
            this.lblTime2.ForeColor = System.Drawing.Color.White;
            this.lblTime2.Location = new System.Drawing.Point(43, 0);
            this.lblTime2.Name = "lblTime2";
            this.lblTime2.Size = new System.Drawing.Size(80, 30);
            this.lblTime2.Text = "00:00";
            this.lblTime2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.lblTime2.Visible = false;
            // 
            // lblDeparture
            // 
            this.lblDeparture.BackColor = System.Drawing.Color.Black;
            this.lblDeparture.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.lblDeparture.ForeColor = System.Drawing.Color.White;
            this.lblDeparture.Location = new System.Drawing.Point(-12, 49);
            this.lblDeparture.Name = "lblDeparture";
            this.lblDeparture.Size = new System.Drawing.Size(62, 22);
            this.lblDeparture.Text = "00:00";
            this.lblDeparture.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.lblDeparture.Visible = false;
            // 
            // lblDate2
            // 
            this.lblDate2.BackColor = System.Drawing.Color.Black;
            this.lblDate2.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular);
            this.lblDate2.ForeColor = System.Drawing.Color.FromArgb(204, 204, 204);
            this.lblDate2.Location = new System.Drawing.Point(49, 29);
            this.lblDate2.Name = "lblDate2";
            this.lblDate2.Size = new System.Drawing.Size(71, 18);
            this.lblDate2.Text = "1 Jan";
            this.lblDate2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.lblDate2.Visible = false;
            // 
            // ucDateTime
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lblDate2);
            this.Controls.Add(this.lblDeparture);
            this.Controls.Add(this.lblTime2);
            this.Controls.Add(this.lblDate);
            this.Controls.Add(this.lblTime);
            this.Name = "ucDateTime";
            this.Size = new System.Drawing.Size(123, 75);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblTime;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lblDate;
        private ControlsBase.TransparentPictureBox pictureBox1;
        private System.Windows.Forms.Label lblTime2;
        private System.Windows.Forms.Label lblDeparture;
        private System.Windows.Forms.Label lblDate2;
    }
}
