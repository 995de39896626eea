using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Crestron.Net.Utils;

namespace WelraRex
{
    /// <summary>
    /// The About window: product, version and copyright. MainForm keeps one instance, so closing it only hides it.
    /// </summary>
    public class AboutForm : Form
    {
        private Label Title_Crestron;
        private Label Title_Remote;
        private Label VersionLabel;
        private Label CopyRight;

        public AboutForm()
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            this.Title_Crestron = this.AddLabel("Crestron", new System.Drawing.Font("Segoe UI Light", 20.25f), System.Drawing.Color.Gray, 30, 20);
            // Starts at the first label's Right edge and reuses its font, so "Crestron" and
            // "Remote" read as one title in two colours.
            this.Title_Remote = this.AddLabel("Remote", this.Title_Crestron.Font, System.Drawing.Color.FromArgb(0, 0x99, 0xff), this.Title_Crestron.Right, 20);
            this.VersionLabel = this.AddLabel($"{versionInfo.ProductName} {versionInfo.FileVersion}", new System.Drawing.Font("Segoe UI", 12f), System.Drawing.Color.Black, 34, 80);
            this.CopyRight = this.AddLabel($"© {versionInfo.LegalCopyright}", new System.Drawing.Font("Segoe UI", 9.75f), System.Drawing.Color.DimGray, 34, 115);
            this.BackColor = System.Drawing.Color.White;
            base.ClientSize = new System.Drawing.Size(400, 160);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.ShowInTaskbar = false;
            // With a manual start position the dialog opens at its Location, which this
            // constructor leaves unset.
            base.StartPosition = FormStartPosition.Manual;
            this.Text = "About Crestron Remote";
        }

        /// <summary>
        /// Creates an auto-sized label at the given point and adds it to the form. It returns the
        /// label so the caller can keep a field to it or place the next label relative to it.
        /// </summary>
        private Label AddLabel(string text, System.Drawing.Font font, System.Drawing.Color color, int x, int y)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Font = font;
            label.ForeColor = color;
            label.Location = new System.Drawing.Point(x, y);
            label.Text = text;
            base.Controls.Add(label);
            return label;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // Only a close started by the user is cancelled and turned into a hide; any other
                // reason, such as the application exiting or Windows shutting down, still closes
                // the form.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    this.Hide();
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AboutForm.OnFormClosing, err={0}", exception.Message);
            }
            // Called after Cancel is set, so Closing handlers see the cancelled state.
            base.OnFormClosing(e);
        }
    }
}
