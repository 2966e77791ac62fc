using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace com.bratanix
{
  partial class Form1
  {
    private IContainer components;
    private System.Windows.Forms.WebBrowser WebBrowser1;
    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
    private System.Windows.Forms.ToolStripMenuItem Parameters;
    private System.Windows.Forms.ToolStripMenuItem Exit;
    private System.Windows.Forms.Timer SerialTimer;
    private System.Windows.Forms.WebBrowser ReportBrowser;

    protected override void Dispose(bool disposing)
    {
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
    /// This method is required for designer support.
    /// Do not modify the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.WebBrowser1 = new System.Windows.Forms.WebBrowser();
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.Parameters = new System.Windows.Forms.ToolStripMenuItem();
      this.Exit = new System.Windows.Forms.ToolStripMenuItem();
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.SerialTimer = new System.Windows.Forms.Timer(this.components);
      this.ReportBrowser = new System.Windows.Forms.WebBrowser();
      this.contextMenuStrip1.SuspendLayout();
      this.SuspendLayout();
			
      // 
      // webBrowser1
      // 
      this.WebBrowser1.ContextMenuStrip = this.contextMenuStrip1;
      this.WebBrowser1.Dock = DockStyle.Fill;
      this.WebBrowser1.IsWebBrowserContextMenuEnabled = false;
      this.WebBrowser1.Location = new System.Drawing.Point(0, 0);
      this.WebBrowser1.MinimumSize = new System.Drawing.Size(PADDING, PADDING);
      this.WebBrowser1.Name = "webBrowser1";
      this.WebBrowser1.ScrollBarsEnabled = false;
      this.WebBrowser1.Size = new System.Drawing.Size(784, 562);
      this.WebBrowser1.TabIndex = 0;
      this.WebBrowser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(WebBrowser1_DocumentCompleted);
			
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                                            this.Parameters,
                                            this.Exit});
      this.contextMenuStrip1.Name = "contextMenuStrip1";
      this.contextMenuStrip1.Size = new System.Drawing.Size(140, 48);
			
      // 
      // Parameters
      // 
      this.Parameters.Name = "Parameters";
      this.Parameters.Size = new System.Drawing.Size(139, 22);
      this.Parameters.Text = "Παράμετροι";
      this.Parameters.Click += new System.EventHandler(this.Parameters_Click);
			
      // 
      // Exit
      // 
      this.Exit.Name = "Exit";
      this.Exit.Size = new System.Drawing.Size(139, 22);
      this.Exit.Text = "Έξοδος";
      this.Exit.Click += new System.EventHandler(this.Exit_Click);
			
      // 
      // timer1
      // 
      this.timer1.Interval = 500;
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			
      // 
      // SerialTimer
      // 
      this.SerialTimer.Interval = 500;
      this.SerialTimer.Tick += new System.EventHandler(this.SerialTimer_Tick);
			
      // 
      // ReportBrowser
      // 
      this.ReportBrowser.IsWebBrowserContextMenuEnabled = false;
      this.ReportBrowser.Location = new System.Drawing.Point(0, 0);
      this.ReportBrowser.MinimumSize = new System.Drawing.Size(PADDING, PADDING);
      this.ReportBrowser.Name = "ReportBrowser";
      this.ReportBrowser.Size = new System.Drawing.Size(1024, 600);
      this.ReportBrowser.TabIndex = 0;
      this.ReportBrowser.Visible = false;
      this.ReportBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(ReportBrowser_DocumentCompleted);
			
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(784, 562);
      this.ControlBox = false;
      this.Controls.Add(this.ReportBrowser);
      this.Controls.Add(this.WebBrowser1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "Form1";
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = "Form1";
      this.Load += new System.EventHandler(this.Form1_Load);
      this.FormClosing += new FormClosingEventHandler(Form1_FormClosing);
      this.contextMenuStrip1.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
