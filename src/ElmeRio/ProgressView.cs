using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ElmeRio
{
	/// <summary>
	/// Summary description for ProgressView.
	/// </summary>
    /// 
	public class ProgressView : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components;
		public ProgressView()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
        
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposing the container also disposes timer1, which was created inside it.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the progress value
		/// </summary>
		/// <param name="progress"></param>
		public void SetProgress(int progress)
		{
			// Setting Value outside Minimum..Maximum makes the ProgressBar throw
			// ArgumentOutOfRangeException, so callers must set the range first.
			progressBar.Value = progress;
            // Reaching the maximum starts the 600 ms timer, so the bar is seen full briefly before
            // the window closes itself.
            if (progress == progressBar.Maximum)
                timer1.Start();
		}
		
		/// <summary>
		/// Sets the maximum
		/// value for the progress bar
		/// </summary>
		/// <param name="maximum"></param>
		public void SetMaximum(int maximum)
		{
			progressBar.Maximum = maximum;
		}
		
		/// <summary>
		/// Sets the minimum
		/// value of the progress bar
		/// </summary>
		/// <param name="minimum"></param>
		public void SetMinimum(int minimum)
		{
			progressBar.Minimum = minimum;
		}

		/// <summary>
		/// Designer generated code
		/// </summary>
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(13, 12);
            this.progressBar.MarqueeAnimationSpeed = 1;
            this.progressBar.Maximum = 50;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(303, 23);
            this.progressBar.Step = 1;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Interval = 600;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // ProgressView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(328, 49);
            this.Controls.Add(this.progressBar);
            this.Name = "ProgressView";
            this.Text = "Reading Configuration Settings";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.ProgressView_Shown);
            this.VisibleChanged += new System.EventHandler(this.ProgressView_VisibleChanged);
            this.ResumeLayout(false);
        }
        #endregion //Windows Form Designer generated code
        /// <summary>
        /// Fires once, 600 ms after progress reached the maximum; closing also disposes the form,
        /// so it cannot be shown again.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            Close();
            
        }

        private void ProgressView_Shown(object sender, EventArgs e)
        {
            
        }

        private void ProgressView_VisibleChanged(object sender, EventArgs e)
        {
            
        }
	}
}
