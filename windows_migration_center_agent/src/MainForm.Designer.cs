namespace windows_migration_center_agent
{
    partial class MainForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.checkBoxInstallBcmAgent = new System.Windows.Forms.CheckBox();
            this.checkBoxSetNTPServer = new System.Windows.Forms.CheckBox();
            this.buttonStart = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxLog
            // 
            this.textBoxLog.Location = new System.Drawing.Point(12, 12);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLog.Size = new System.Drawing.Size(560, 300);
            this.textBoxLog.TabIndex = 0;
            // 
            // checkBoxInstallBcmAgent
            // 
            this.checkBoxInstallBcmAgent.AutoSize = true;
            this.checkBoxInstallBcmAgent.Location = new System.Drawing.Point(12, 326);
            this.checkBoxInstallBcmAgent.Name = "checkBoxInstallBcmAgent";
            this.checkBoxInstallBcmAgent.Size = new System.Drawing.Size(180, 17);
            this.checkBoxInstallBcmAgent.TabIndex = 1;
            this.checkBoxInstallBcmAgent.Text = "安装云监控插件";
            this.checkBoxInstallBcmAgent.UseVisualStyleBackColor = true;
            // 
            // checkBoxSetNTPServer
            // 
            this.checkBoxSetNTPServer.AutoSize = true;
            this.checkBoxSetNTPServer.Location = new System.Drawing.Point(200, 326);
            this.checkBoxSetNTPServer.Name = "checkBoxSetNTPServer";
            this.checkBoxSetNTPServer.Size = new System.Drawing.Size(180, 17);
            this.checkBoxSetNTPServer.TabIndex = 2;
            this.checkBoxSetNTPServer.Text = "设置 NTP 服务器";
            this.checkBoxSetNTPServer.UseVisualStyleBackColor = true;
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(472, 320);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(100, 28);
            this.buttonStart.TabIndex = 3;
            this.buttonStart.Text = "开始迁移";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 361);
            this.Controls.Add(this.textBoxLog);
            this.Controls.Add(this.checkBoxInstallBcmAgent);
            this.Controls.Add(this.checkBoxSetNTPServer);
            this.Controls.Add(this.buttonStart);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Windows 迁移客户端";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox textBoxLog;
        private System.Windows.Forms.CheckBox checkBoxInstallBcmAgent;
        private System.Windows.Forms.CheckBox checkBoxSetNTPServer;
        private System.Windows.Forms.Button buttonStart;
    }
}
