using System;
using System.Threading;
using System.Windows.Forms;
using Common;

namespace windows_migration_center_agent
{
    /// <summary>
    /// The agent's window: its log, the two options and the start button.
    /// </summary>
    public partial class MainForm : Form
    {
        private Agent m_agent;

        public MainForm()
        {
            InitializeComponent();
            // Creating the controls installed the window's synchronization context, through which
            // the agent's threads post to the log and the start button.
            m_agent = new Agent(SynchronizationContext.Current, SetTextLog, SetButtonStart);
        }

        private void SetTextLog(object text)
        {
            textBoxLog.AppendText(text + Environment.NewLine);
        }

        private void SetButtonStart(object enabled)
        {
            buttonStart.Enabled = (bool)enabled;
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (!SystemManager.IsValidOS())
            {
                SetTextLog("不支持当前操作系统，仅支持 Windows Server 2008 R2、2012 R2、2016、2019、2022。");
                return;
            }
            buttonStart.Enabled = false;
            m_agent.SetInstallBcmAgent(checkBoxInstallBcmAgent.Checked);
            m_agent.SetNTPServer(checkBoxSetNTPServer.Checked);
            // Run scans the disks and registers, which is slow, so it leaves the window's thread.
            new Thread(m_agent.Run) { IsBackground = true }.Start();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_agent.Stop();
        }
    }
}
