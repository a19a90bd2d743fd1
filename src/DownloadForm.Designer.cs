namespace AMSMM
{
    partial class DownloadForm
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
            this.panel1 = new System.Windows.Forms.Panel();
            this.XButton = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this.timeLabel = new System.Windows.Forms.Label();
            this.speedLabel = new System.Windows.Forms.Label();
            this.modLabel = new System.Windows.Forms.Label();
            this.topLabel = new System.Windows.Forms.Label();
            this.downloadProgressBar = new System.Windows.Forms.ProgressBar();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.XButton)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.XButton);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.timeLabel);
            this.panel1.Controls.Add(this.speedLabel);
            this.panel1.Controls.Add(this.modLabel);
            this.panel1.Controls.Add(this.topLabel);
            this.panel1.Controls.Add(this.downloadProgressBar);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(419, 118);
            this.panel1.TabIndex = 0;
            // 
            // XButton
            // 
            this.XButton.BackColor = System.Drawing.Color.Transparent;
            this.XButton.BackgroundImage = global::AMSMM.Properties.Resources.X;
            this.XButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.XButton.Location = new System.Drawing.Point(-1, -1);
            this.XButton.Name = "XButton";
            this.XButton.Size = new System.Drawing.Size(30, 31);
            this.XButton.TabIndex = 7;
            this.XButton.TabStop = false;
            this.XButton.Click += new System.EventHandler(this.XButton_Click);
            this.XButton.MouseEnter += new System.EventHandler(this.XButton_MouseEnter);
            this.XButton.MouseLeave += new System.EventHandler(this.XButton_MouseLeave);
            // 
            // label2
            // 
            this.label2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label2.Location = new System.Drawing.Point(3, 33);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(411, 1);
            this.label2.TabIndex = 6;
            // 
            // timeLabel
            // 
            this.timeLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.timeLabel.Location = new System.Drawing.Point(3, 88);
            this.timeLabel.Name = "timeLabel";
            this.timeLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.timeLabel.Size = new System.Drawing.Size(165, 17);
            this.timeLabel.TabIndex = 5;
            this.timeLabel.Text = "2h 53m";
            this.timeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // speedLabel
            // 
            this.speedLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.speedLabel.Location = new System.Drawing.Point(245, 88);
            this.speedLabel.Name = "speedLabel";
            this.speedLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.speedLabel.Size = new System.Drawing.Size(169, 17);
            this.speedLabel.TabIndex = 4;
            this.speedLabel.Text = "24554 Kb/s";
            this.speedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // modLabel
            // 
            this.modLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.modLabel.Location = new System.Drawing.Point(3, 54);
            this.modLabel.Name = "modLabel";
            this.modLabel.Size = new System.Drawing.Size(411, 17);
            this.modLabel.TabIndex = 3;
            this.modLabel.Text = "modLabel";
            this.modLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // topLabel
            // 
            this.topLabel.Font = new System.Drawing.Font("BankGothic Md BT", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.topLabel.Location = new System.Drawing.Point(3, 0);
            this.topLabel.Name = "topLabel";
            this.topLabel.Size = new System.Drawing.Size(411, 33);
            this.topLabel.TabIndex = 2;
            this.topLabel.Text = "Downloading...";
            this.topLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.topLabel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.topLabel_MouseDown);
            this.topLabel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.topLabel_MouseMove);
            this.topLabel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.topLabel_MouseUp);
            // 
            // downloadProgressBar
            // 
            this.downloadProgressBar.Location = new System.Drawing.Point(3, 108);
            this.downloadProgressBar.Name = "downloadProgressBar";
            this.downloadProgressBar.Size = new System.Drawing.Size(411, 4);
            this.downloadProgressBar.TabIndex = 0;
            // 
            // DownloadForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(10)))), ((int)(((byte)(10)))), ((int)(((byte)(10)))));
            this.ClientSize = new System.Drawing.Size(419, 118);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("BankGothic Md BT", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.LightGray;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.Name = "DownloadForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Automobilista Download Manager";
            this.Load += new System.EventHandler(this.DownloadForm_Load);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.XButton)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ProgressBar downloadProgressBar;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label timeLabel;
        private System.Windows.Forms.Label speedLabel;
        private System.Windows.Forms.Label modLabel;
        private System.Windows.Forms.Label topLabel;
        private System.Windows.Forms.PictureBox XButton;
    }
}
