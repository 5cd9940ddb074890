using System;
using System.Drawing;
using System.Windows.Forms;

namespace BugReport
{
    /// <summary>
    /// The sending dialog: each Set shows a step and moves the bar on by the given percent.
    /// Set and Terminate may be called from another thread, also before the dialog shows.
    /// </summary>
    public class frmProgress : Form
    {
        private readonly int m_nPercentPerStep;
        private bool m_bTerminated;
        private Label lblStep;
        private ProgressBar pbProgress;

        public frmProgress(int nPercentPerStep)
        {
            m_nPercentPerStep = nPercentPerStep;
            InitializeComponent();
            Text = cLocalizationTable.Progress;
        }

        public void Set(string sStep)
        {
            lock (this)
            {
                if (InvokeRequired && IsHandleCreated)
                {
                    BeginInvoke(new Action<string>(Set), sStep);
                    return;
                }
                lblStep.Text = sStep;
                pbProgress.Value = Math.Min(100, pbProgress.Value + m_nPercentPerStep);
            }
        }

        public void Terminate()
        {
            lock (this)
            {
                m_bTerminated = true;
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(Close));
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            lock (this)
            {
                if (m_bTerminated)
                {
                    Close();
                }
            }
        }

        private void InitializeComponent()
        {
            lblStep = new Label();
            lblStep.Location = new Point(12, 12);
            lblStep.Size = new Size(340, 16);
            pbProgress = new ProgressBar();
            pbProgress.Location = new Point(12, 36);
            pbProgress.Size = new Size(340, 20);
            Controls.AddRange(new Control[] { lblStep, pbProgress });
            ClientSize = new Size(364, 68);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
