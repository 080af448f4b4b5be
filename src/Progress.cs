/*
 * Shows a fixed dialog that follows a DBAccess upgrade: the constructor hooks OnProcessMsg to that
 * object's ProcessMsg event, each event shows its text and, unless its count is -1, moves the bar
 * toward total, and Dispose unhooks the handler.
 */
namespace DBEnginSys
{
    using System.Windows.Forms;

    /// <summary>
    /// Shows the running script or component and a bar of all steps; it repaints on each ProcessMsg
    /// because the upgrade runs on the same thread.
    /// </summary>
    public class Progress : Form
    {
        private DBAccess dbAccess;
        private Label lblMsg = new Label();
        private ProgressBar progressBar = new ProgressBar();

        public Progress(DBAccess dbAccess, int total)
        {
            this.dbAccess = dbAccess;
            this.Text = "数据库升级";
            this.ClientSize = new System.Drawing.Size(420, 90);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.lblMsg.SetBounds(12, 12, 396, 24);
            this.lblMsg.Text = "正在升级数据库...";
            this.progressBar.SetBounds(12, 48, 396, 24);
            this.progressBar.Maximum = total;
            this.Controls.Add(this.lblMsg);
            this.Controls.Add(this.progressBar);
            dbAccess.ProcessMsg += new DBAccess.ProcessEventHandler(this.OnProcessMsg);
        }

        private void OnProcessMsg(string txt, string fileName, int icount)
        {
            this.lblMsg.Text = "正在执行：" + txt.Trim();
            if (icount != -1)
            {
                // Min keeps a count past total from making ProgressBar.Value throw: with total 10
                // and icount 12 the bar shows 10.
                this.progressBar.Value = System.Math.Min(icount, this.progressBar.Maximum);
            }
            Application.DoEvents();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A new delegate removes the one added in the constructor because delegates
                // compare by target and method.
                this.dbAccess.ProcessMsg -= new DBAccess.ProcessEventHandler(this.OnProcessMsg);
            }
            base.Dispose(disposing);
        }
    }
}
