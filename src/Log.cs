/*
 * A resizable dialog that shows a text log file in a read-only box, keeping at most its last 1000
 * lines. The title key is chosen by LogType and then replaced with its localized text by
 * Strings.SetFormStrings. Reading starts when the form is first shown: a worker thread calls
 * ReadLog, which marshals itself back onto the UI thread, so the file is read and displayed there.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Resources;
using System.Windows.Forms;
using System.Collections;

namespace AppScanUpdates
{
	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class Log : System.Windows.Forms.Form
	{
		public enum LogType
		{
			Updates,
			AppScan
		};
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.TextBox textBoxLog;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Decides the title key and whether the view scrolls to the end (AppScan) or stays at the
		/// top (Updates).
		/// </summary>
		private Log.LogType type;
		private string filename;
		private Thread logThread;
		// public accessor for type (updates or appscan)
		public Log.LogType Type
		{
			get
			{
				return type;
			}
		}

		public Log(string filename, Log.LogType type)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.type = type;
			switch (type)
			{
				case LogType.AppScan:
					// The title is set to a resource key here and translated by the SetFormStrings
					// call below, so this switch must run before it.
					this.Text = "AppScanLog.title";
					break;

				case LogType.Updates:
					this.Text = "UpdatesLog.title";
					break;
			}
			Strings.Instance.SetFormStrings(this);
			this.filename = filename;
		}

		

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Log));
			this.textBoxLog = new System.Windows.Forms.TextBox();
			this.buttonClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// textBoxLog
			// 
			this.textBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.textBoxLog.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.textBoxLog.ForeColor = System.Drawing.SystemColors.WindowText;
			this.textBoxLog.Location = new System.Drawing.Point(8, 8);
			this.textBoxLog.Multiline = true;
			this.textBoxLog.Name = "textBoxLog";
			this.textBoxLog.ReadOnly = true;
			this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxLog.Size = new System.Drawing.Size(504, 248);
			this.textBoxLog.TabIndex = 0;
			this.textBoxLog.Tag = "null";
			this.textBoxLog.Text = "";
			this.textBoxLog.WordWrap = false;
			// 
			// buttonClose
			// 
			this.buttonClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonClose.Location = new System.Drawing.Point(440, 264);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.TabIndex = 1;
			this.buttonClose.Tag = "Global.buttonClose";
			this.buttonClose.Text = "buttonClose";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// Log
			// 
			this.AcceptButton = this.buttonClose;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonClose;
			this.ClientSize = new System.Drawing.Size(520, 294);
			this.Controls.Add(this.buttonClose);
			this.Controls.Add(this.textBoxLog);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(528, 328);
			this.Name = "Log";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Log.title";
			this.Shown += new System.EventHandler(this.Log_Shown);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			this.Close();	
		}

		private void ReadLog()
		{
			if (this.InvokeRequired)
			{
				// Invoke reruns ReadLog on the UI thread and waits for it; the worker thread then
				// returns without touching any control.
				this.Invoke(new ThreadStart(ReadLog));
				return;
			}

			Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			// to disable the close button would not let us close even if they do a control-c
			buttonClose.Enabled = false;
			this.Refresh();
			Queue lq = new Queue(1000);
			textBoxLog.Clear();
			if (File.Exists(filename))
			{
				using( StreamReader sr = File.OpenText(filename )) 
				{
					string line = sr.ReadLine(); 
					while (line != null)
					{
						if (lq.Count >= 1000)
						{
							lq.Dequeue();
						}
						string l = line + Environment.NewLine;
						lq.Enqueue(l);
						line = sr.ReadLine();
					}
					sr.Close();
				}
				StringBuilder cleanedLogBuilder = new StringBuilder();
				if (lq.Count == 1000)
				{
					cleanedLogBuilder.Append("Displaying the last " +
						1000 +
						" lines of " +
						filename + " :" + Environment.NewLine);
				}
				else
				{
					cleanedLogBuilder.Append("Displaying " + filename + " :" + Environment.NewLine);
				}
				while (lq.Count > 0)
				{
					cleanedLogBuilder.Append(lq.Dequeue());
				}
				cleanedLogBuilder.Append(Environment.NewLine);
				textBoxLog.Text = cleanedLogBuilder.ToString();
			}
			else 
			{
				textBoxLog.Text = filename + " not found";
			}
			// if its an appscan log.. we actually want the most recent data..
			if (type == LogType.AppScan)
			{
				// Moving the caret to the end lets ScrollToCaret show the newest lines. The text
				// is never empty here because it always holds a header or the not-found message.
				textBoxLog.Select(textBoxLog.Text.Length -1 , 0);
			}
			else
			{
				// its an updatesLog and we want the top dude..
				textBoxLog.Select(0, 0);
			}
			textBoxLog.ScrollToCaret();
			buttonClose.Enabled = true;
			Cursor.Current = System.Windows.Forms.Cursors.Default;

		}

		private void Log_Shown(object sender, System.EventArgs e)
		{
			// The reading thread starts once the form is shown, and reads the file on the UI thread.
			logThread = new Thread(new ThreadStart(ReadLog));
			logThread.Start();

		}
	}
}
