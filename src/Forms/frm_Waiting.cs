/*
 * Shows a small window with a spinner and a label while a supplied Action runs on a background
 * task. OnLoad starts the work, and a continuation on the UI context stores any failure in Error
 * and then closes the form. Error can therefore be read once the form has closed.
 */
using MetroFramework.Controls;
using MetroFramework.Forms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace dalbeLix.Forms
{
    public class frm_Waiting : MetroForm
    {
        private BackgroundWorker backgroundWorker1;
        private System.ComponentModel.IContainer components = null;
        private MetroProgressSpinner metroProgressSpinner1;
        private Label lblProcess;

        public Action Worker { get; set; }
        public Exception Error { get; set; }

        /// <summary>
        /// The worker is required; a null argument throws, but only after the controls have been
        /// built.
        /// </summary>
        public frm_Waiting(Action worker)
        {
            InitializeComponent();
            if (worker == null)
                throw new ArgumentNullException();
            Worker = worker;
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The continuation runs whether the worker succeeds or fails. Error gets the first
            // inner exception of the task's AggregateException, or null on success.
            Task.Factory.StartNew(Worker).ContinueWith(t => { Error = t.Exception?.InnerException; Close(); }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {

            Worker();
            backgroundWorker1.ReportProgress(100);
        }
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!backgroundWorker1.CancellationPending)
            {
                lblProcess.Text = e.ProgressPercentage + "%";
            }
        }
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Close();
        }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm_Waiting));
            this.metroProgressSpinner1 = new MetroFramework.Controls.MetroProgressSpinner();
            this.lblProcess = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // metroProgressSpinner1
            // 
            this.metroProgressSpinner1.Location = new System.Drawing.Point(109, 70);
            this.metroProgressSpinner1.Margin = new System.Windows.Forms.Padding(4);
            this.metroProgressSpinner1.Maximum = 100;
            this.metroProgressSpinner1.Name = "metroProgressSpinner1";
            this.metroProgressSpinner1.Size = new System.Drawing.Size(80, 58);
            this.metroProgressSpinner1.Speed = 3F;
            this.metroProgressSpinner1.TabIndex = 1;
            this.metroProgressSpinner1.UseSelectable = true;
            // 
            // lblProcess
            // 
            this.lblProcess.AutoSize = true;
            this.lblProcess.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProcess.Location = new System.Drawing.Point(32, 33);
            this.lblProcess.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblProcess.Name = "lblProcess";
            this.lblProcess.Size = new System.Drawing.Size(80, 16);
            this.lblProcess.TabIndex = 2;
            this.lblProcess.Text = "Đang xử lý ...";
            // 
            // frm_Waiting
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(313, 146);
            this.Controls.Add(this.lblProcess);
            this.Controls.Add(this.metroProgressSpinner1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frm_Waiting";
            this.Padding = new System.Windows.Forms.Padding(27, 74, 27, 25);
            this.Resizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
