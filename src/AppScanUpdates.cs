/*
 * Runs the product's update dialog: it finds, downloads and installs one update through an
 * AppScanUpdateManager and reports each stage in the form's labels and progress bar. The
 * constructor reads the product code from the registry, builds the manager and starts its Reset on
 * a worker thread. On Load the form waits for that reset, then chains asynchronous checks
 * (connection, then messages, then the update list), each finished in a callback on a pool thread
 * and marshalled back to the UI thread before it touches controls. The manager's download and
 * install events drive the rest. The flags resetCallback, messageCallback, enumCallBack and retry
 * are shared between the UI thread and those callbacks.
 */
namespace AppScanUpdates
{
	using System;
	using System.Threading;
	using System.Diagnostics;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Summary description for AppScanUpdates.
	/// </summary>
	public class AppScanUpdates : System.Windows.Forms.Form
	{
		private const string UpdatesRegistryPath = @"Software\Ralvelia\AppScan\OneClickUpdate";
		private const string CloseUpdate = "CloseUpdate";
		private const string AutoInstallSecurityUpdate = "AutoInstallSecurityUpdate";
		private const string OnlineHelpFile = "AppScanOnlineHelp.chm";
		private const string securityUpdateResult = @"AppScanUpdateResult.txt";
		/// <summary>
		/// Integer codes read from the security update's result file are cast straight to this
		/// enum, so its values must match what that file holds; NONE doubles as the generic
		/// failure, which makes InstallationFailed show the manager's ErrorDescription.
		/// </summary>
		private enum ResultCode
		{
			SUCCESS					= 0,
			APPSCAN_NOT_INSTALLED	= 1,
			REPLACE_FILES_FAILED	= 2,
			VERSION_TOO_OLD			= 3,
			NONE					= 4
		}
		private System.Windows.Forms.PictureBox pictureBox1;
		private EtchedLine bottomLine;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.Button buttonInstall;
		private System.Windows.Forms.Button buttonHelp;
		private System.Windows.Forms.Panel panelBottom;
		private System.Windows.Forms.Label labelUpdateStatus;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.Label labelstatus;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label labelPrecent;
		private System.Windows.Forms.CheckBox checkBoxClose;
		private System.Windows.Forms.Label labelProgressStatus;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label labelUpdateInfo;
		/// <summary>
		/// Set only when the first command-line argument is exactly "CalledFromStartUp";
		/// StartInstallAutomatically needs it.
		/// </summary>
		private bool calledFromStartup		= false;
		/// <summary>
		/// True while the Install button acts as Retry; EnableRetry keeps it in step with the
		/// button's text, and the callbacks read it to drop results that arrive after a timeout.
		/// </summary>
		private bool retry					= false;
		private AppScanUpdateManager updateMgr;
		/// <summary>
		/// Set by the worker thread when updateMgr.Reset returns, polled by WaitForCallBack, which
		/// clears it again.
		/// </summary>
		private bool resetCallback			= false;
		private bool messageCallback		= false;
		private System.Windows.Forms.Button buttonViewUpdatesLog;
		private System.Windows.Forms.Label labelProductUpdate;
		private System.Windows.Forms.Panel panelSide;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;

		public AppScanUpdates(string arg)
			: this()			
		{
			// The match is exact and case-sensitive; any other argument leaves the form in its
			// normal mode.
			if (arg.Equals("CalledFromStartUp"))
			{
				this.calledFromStartup = true;
			}
		}

		public AppScanUpdates()
		{	
			try
			{
				// A failure here is caught and the form goes on with whatever culture the
				// localizer then holds.
				Ralvelia.Utilities.Localize.Instance.Initialize();
			}
			catch (Exception exp)
			{				
				string ex = "Can't get the current culture from registry. Using default calture.\r\n"
							+ "exception.Message: " + exp.Message + "\r\n" + "exception.Source: " + exp.Source + "\r\n"
							+ "exception.StackTrace: " + exp.StackTrace;				
			}
			
			InitializeComponent();
			// The etched line is added in code, after the designer layout, so it is not part of
			// InitializeComponent.
			this.bottomLine = new EtchedLine();
			this.panelBottom.Controls.Add(this.bottomLine);

			// This works on the form's controls, so it has to follow InitializeComponent.
			Strings.Instance.SetFormStrings(this);
			
			this.labelstatus.Text				= Strings.Instance.GetString("labelstatus.Connecting");
			this.timer1.Tick					+= new EventHandler(timer1_Tick);

			// An empty string is passed on when the registry value is missing or cannot be read.
			string productGuid					= GetProductCode();
			this.updateMgr						= new AppScanUpdateManager(productGuid);
		
			// The reset must start after updateMgr exists; CheckForConnection later waits up to 50
			// seconds for it to finish.
			CallReset();
		
			this.updateMgr.OnDownloadBegin		+= new AppScanUpdateManager.OnBeginEventHandler(updateMgr_OnDownloadBegin);
			this.updateMgr.OnDownloadComplete	+= new AppScanUpdateManager.OnCompleteEventHandler(updateMgr_OnDownloadComplete);
			this.updateMgr.OnProgressChanged	+= new AppScanUpdateManager.OnProgressChangedEventHandler(updateMgr_OnProgressChanged);
			this.updateMgr.OnUpdateBegin		+= new AppScanUpdateManager.OnBeginEventHandler(updateMgr_OnUpdateBegin);
			this.updateMgr.OnUpdateComplete		+= new AppScanUpdateManager.OnCompleteEventHandler(updateMgr_OnUpdateComplete);
		}

		private void Reset()
		{
			// If Reset throws, resetCallback stays false, so the wait in CheckForConnection times
			// out; the exception itself reaches the AppDomain handler set in Main.
			this.updateMgr.Reset();
			this.resetCallback = true;
		}

		private void CallReset()
		{
			Thread thread = new Thread(new ThreadStart(Reset));
			thread.Start();
		}

		/// <summary>
		/// Polls callBackFlag once a second on the calling thread, for up to timeoutCount seconds;
		/// a count of 50 means at most about 50 s. On timeout it calls NoConnection and returns
		/// false. On success it clears the flag so the next wait on the same field starts fresh.
		/// </summary>
		private bool WaitForCallBack(ref bool callBackFlag, int timeoutCount)
		{
			int count = 0;

			Cursor.Current = Cursors.WaitCursor;
			while (!callBackFlag && count < timeoutCount)
			{
				Thread.Sleep(1000);
				count++;
			}
			Cursor.Current = Cursors.Default;

			if (!callBackFlag)
			{
				NoConnection();
				return false;
			}

			callBackFlag = false;
			return true;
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


		#region Exception Handling

		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			HandleException(e.Exception);
		}

		private static void AppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			HandleException((Exception)e.ExceptionObject);
		}

		/// <summary>
		/// Shared by both global handlers and by Main's catch; any such exception ends the
		/// application after the message.
		/// </summary>
		private static void HandleException(Exception e)
		{
			MessageBox.Show(Strings.Instance.GetString("AppScanUpdates.AgentException"), 
				Strings.Instance.GetString("AppScanUpdates.title"), 
				MessageBoxButtons.OK, 
				MessageBoxIcon.Error);
			
			Application.Exit();
			return;
		}

		#endregion 

		[STAThread]
		static void Main(string[] args) 
		{
			#region Exception Handling

			try
			{
				Application.EnableVisualStyles();

				// Add the event handler for handling UI thread exceptions to the event.
				Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

				// Add the event handler for handling non-UI thread exceptions to the event. 
				AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomain_UnhandledException);			

				// Only the first argument is used; further arguments are ignored.
				if (args.Length > 0)
				{
					Application.Run(new AppScanUpdates(args[0]));
				}
				else
				{
					Application.Run(new AppScanUpdates());
				}
			}
			catch (Exception exm)
			{
				HandleException(exm);
			}
			#endregion
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Designer layout: texts, sizes and positions come from the form's resources through
		/// ApplyResources, and the four bottom buttons sit in columns 0, 2, 4 and 5 of one table
		/// row.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AppScanUpdates));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.buttonClose = new System.Windows.Forms.Button();
			this.buttonInstall = new System.Windows.Forms.Button();
			this.buttonHelp = new System.Windows.Forms.Button();
			this.panelBottom = new System.Windows.Forms.Panel();
			this.buttonViewUpdatesLog = new System.Windows.Forms.Button();
			this.labelUpdateStatus = new System.Windows.Forms.Label();
			this.labelTitle = new System.Windows.Forms.Label();
			this.labelstatus = new System.Windows.Forms.Label();
			this.labelUpdateInfo = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.labelPrecent = new System.Windows.Forms.Label();
			this.checkBoxClose = new System.Windows.Forms.CheckBox();
			this.labelProgressStatus = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.labelProductUpdate = new System.Windows.Forms.Label();
			this.panelSide = new System.Windows.Forms.Panel();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.panelBottom.SuspendLayout();
			this.panelSide.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(234)))), ((int)(((byte)(238)))), ((int)(((byte)(255)))));
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			// 
			// buttonClose
			// 
			resources.ApplyResources(this.buttonClose, "buttonClose");
			this.buttonClose.BackColor = System.Drawing.SystemColors.Control;
			this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonClose.MinimumSize = new System.Drawing.Size(75, 23);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Tag = "Global.buttonClose";
			this.buttonClose.UseVisualStyleBackColor = false;
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// buttonInstall
			// 
			resources.ApplyResources(this.buttonInstall, "buttonInstall");
			this.buttonInstall.BackColor = System.Drawing.SystemColors.Control;
			this.buttonInstall.MinimumSize = new System.Drawing.Size(75, 23);
			this.buttonInstall.Name = "buttonInstall";
			this.buttonInstall.Tag = "Global.buttonInstall";
			this.buttonInstall.UseVisualStyleBackColor = false;
			this.buttonInstall.Click += new System.EventHandler(this.buttonInstall_Click);
			// 
			// buttonHelp
			// 
			resources.ApplyResources(this.buttonHelp, "buttonHelp");
			this.buttonHelp.BackColor = System.Drawing.SystemColors.Control;
			this.buttonHelp.MinimumSize = new System.Drawing.Size(75, 23);
			this.buttonHelp.Name = "buttonHelp";
			this.buttonHelp.Tag = "Global.buttonHelp";
			this.buttonHelp.UseVisualStyleBackColor = false;
			this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
			// 
			// panelBottom
			// 
			this.panelBottom.BackColor = System.Drawing.SystemColors.Control;
			this.panelBottom.Controls.Add(this.tableLayoutPanel1);
			resources.ApplyResources(this.panelBottom, "panelBottom");
			this.panelBottom.Name = "panelBottom";
			// 
			// buttonViewUpdatesLog
			// 
			resources.ApplyResources(this.buttonViewUpdatesLog, "buttonViewUpdatesLog");
			this.buttonViewUpdatesLog.MinimumSize = new System.Drawing.Size(75, 23);
			this.buttonViewUpdatesLog.Name = "buttonViewUpdatesLog";
			this.buttonViewUpdatesLog.Click += new System.EventHandler(this.buttonViewUpdatesLog_Click);
			// 
			// labelUpdateStatus
			// 
			resources.ApplyResources(this.labelUpdateStatus, "labelUpdateStatus");
			this.labelUpdateStatus.Name = "labelUpdateStatus";
			// 
			// labelTitle
			// 
			resources.ApplyResources(this.labelTitle, "labelTitle");
			this.labelTitle.Name = "labelTitle";
			// 
			// labelstatus
			// 
			resources.ApplyResources(this.labelstatus, "labelstatus");
			this.labelstatus.Name = "labelstatus";
			// 
			// labelUpdateInfo
			// 
			resources.ApplyResources(this.labelUpdateInfo, "labelUpdateInfo");
			this.labelUpdateInfo.Name = "labelUpdateInfo";
			// 
			// progressBar1
			// 
			resources.ApplyResources(this.progressBar1, "progressBar1");
			this.progressBar1.Name = "progressBar1";
			// 
			// labelPrecent
			// 
			resources.ApplyResources(this.labelPrecent, "labelPrecent");
			this.labelPrecent.Name = "labelPrecent";
			// 
			// checkBoxClose
			// 
			resources.ApplyResources(this.checkBoxClose, "checkBoxClose");
			this.checkBoxClose.Name = "checkBoxClose";
			this.checkBoxClose.CheckedChanged += new System.EventHandler(this.checkBoxClose_CheckedChanged);
			// 
			// labelProgressStatus
			// 
			resources.ApplyResources(this.labelProgressStatus, "labelProgressStatus");
			this.labelProgressStatus.Name = "labelProgressStatus";
			// 
			// labelProductUpdate
			// 
			resources.ApplyResources(this.labelProductUpdate, "labelProductUpdate");
			this.labelProductUpdate.ForeColor = System.Drawing.Color.Red;
			this.labelProductUpdate.Name = "labelProductUpdate";
			// 
			// panelSide
			// 
			this.panelSide.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(234)))), ((int)(((byte)(238)))), ((int)(((byte)(255)))));
			this.panelSide.Controls.Add(this.pictureBox1);
			resources.ApplyResources(this.panelSide, "panelSide");
			this.panelSide.Name = "panelSide";
			// 
			// tableLayoutPanel1
			// 
			resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
			this.tableLayoutPanel1.Controls.Add(this.buttonHelp, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this.buttonClose, 5, 0);
			this.tableLayoutPanel1.Controls.Add(this.buttonViewUpdatesLog, 2, 0);
			this.tableLayoutPanel1.Controls.Add(this.buttonInstall, 4, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			// 
			// AppScanUpdates
			// 
			resources.ApplyResources(this, "$this");
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.panelSide);
			this.Controls.Add(this.labelProductUpdate);
			this.Controls.Add(this.labelProgressStatus);
			this.Controls.Add(this.checkBoxClose);
			this.Controls.Add(this.labelPrecent);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.labelUpdateInfo);
			this.Controls.Add(this.labelstatus);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.labelUpdateStatus);
			this.Controls.Add(this.panelBottom);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AppScanUpdates";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.AppScanUpdates_Closing);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.AppScanUpdates_KeyDown);
			this.Load += new System.EventHandler(this.AppScanUpdates_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.panelBottom.ResumeLayout(false);
			this.panelSide.ResumeLayout(false);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// One button, three roles. While retry is set it restarts the connection check; during a
		/// download, or when the bar shows 100, it cancels; otherwise it starts the download of the
		/// initialized update.
		/// </summary>
		private void buttonInstall_Click(object sender, System.EventArgs e)
		{
			if (this.retry)
			{
				// Removes any earlier result file so a later security install is not judged by a
				// stale result.
				DeleteSecurityUpdateResultFile();

				this.labelstatus.Text			= Strings.Instance.GetString("labelstatus.Connecting");				
				this.labelUpdateInfo.Visible	= false;
				this.checkBoxClose.Visible		= false;
				EnableRetry(false);				
				// The reset runs again before CheckForConnection, because that method waits on the
				// flag the reset sets.
				CallReset();
				CheckForConnection();
			}
			else if (this.updateMgr.DownloadInProgress || this.progressBar1.Value == 100)
			{
				Cursor.Current = Cursors.WaitCursor;

                // After cancelling, the bar is hidden and set back to 0 and the button turns into
                // Retry, so the next click goes through the first branch.
                this.updateMgr.CancelUpdate();
				ShowProgressBar(false);
				UpdateProgressBar(0);

                this.labelstatus.Text			= Strings.Instance.GetString("labelstatus.DownloadCanceled");	
				this.labelUpdateInfo.Visible	= false;
				this.labelProductUpdate.Visible = false;
				EnableRetry(true);
				this.buttonViewUpdatesLog.Enabled = true;
				this.buttonClose.Enabled		= true;
				Cursor.Current = Cursors.Default;
			}
            else
            {
                StartDownload();
            }
		}

		/// <summary>
		/// Enabling also re-enables Close and the log viewer; disabling only turns off the Install
		/// button and clears retry, leaving the other buttons as they were.
		/// </summary>
		private void EnableRetry(bool enable)
		{
			if (enable)
			{
                this.buttonClose.Enabled = true;
                this.buttonViewUpdatesLog.Enabled = true;
			}
			this.buttonInstall.Enabled = enable;
			this.retry = enable;
			this.buttonInstall.Text = (enable) ? 
				Strings.Instance.GetString("Global.buttonRetry") : Strings.Instance.GetString("Global.buttonInstall"); 
		}

		private void UpdateProgressBar(int percent)
		{
			// ProgressBar.Value throws if percent lies outside the bar's Minimum to Maximum range.
			this.progressBar1.Value		= percent;
			this.labelPrecent.Text		= String.Format("{0}%", percent); 
		}

		private void ShowProgressBar(bool show)
		{
			this.labelProgressStatus.Visible	= show;
			this.labelPrecent.Visible			= show;
			this.progressBar1.Visible			= show;
		}

		private delegate void InstallationFailedDelegate(ResultCode resultCode);
		/// <summary>
		/// Can be called from any thread; off the UI thread it re-posts itself with BeginInvoke and
		/// returns at once, so the caller does not wait for the labels to change.
		/// </summary>
		private void InstallationFailed(ResultCode resultCode)
		{
			if (this.InvokeRequired)
			{
				InstallationFailedDelegate ifd = new InstallationFailedDelegate(InstallationFailed);
				object[] oj = {resultCode};
				this.BeginInvoke(ifd, oj);
				return;
			}

			switch (resultCode)
			{
				case ResultCode.APPSCAN_NOT_INSTALLED:
					this.labelUpdateInfo.Text = Strings.Instance.GetString("InstallationFailed.APPSCAN_NOT_INSTALLED");
					break;

				case ResultCode.REPLACE_FILES_FAILED:
					this.labelUpdateInfo.Text = Strings.Instance.GetString("InstallationFailed.REPLACE_FILES_FAILED");
					break;

				case ResultCode.VERSION_TOO_OLD:
					this.labelUpdateInfo.Text = Strings.Instance.GetString("InstallationFailed.VERSION_TOO_OLD");
					break;

				default:
					// NONE, and any code not listed above, falls through to the manager's own
					// error text.
					this.labelUpdateInfo.Text = updateMgr.ErrorDescription;
					break;
			}
			
			ShowProgressBar(false);

			this.labelUpdateInfo.Visible	= true;
			this.labelstatus.Text			= Strings.Instance.GetString("labelstatus.UpdateNotInstalled");
			EnableRetry(true);
		}

		private delegate void AgentErrorDelegate(string error);
		/// <summary>
		/// Shows an exception message from a callback, then NoConnection sets the status text; the
		/// form ends up offering Retry.
		/// </summary>
		private void AgentError(string error)
		{
			if (this.InvokeRequired)
			{
				AgentErrorDelegate ifd = new AgentErrorDelegate(AgentError);
				object[] oj = {error};
				this.BeginInvoke(ifd, oj);
				return;
			}

			this.labelUpdateInfo.Text = error;
			ShowProgressBar(false);

			this.labelUpdateInfo.Visible = true;
			EnableRetry(true);
			
			NoConnection();	
		}
		
		/// <summary>
		/// Simulated install progress, since none is reported for a security install. The bar
		/// advances one step per tick at 50 ms. From 71 on, each tick adds 100 ms, up to 2850 ms,
		/// so reaching 99 takes about 48 seconds. At 99 the install is treated as failed, once.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			if(this.progressBar1.Value < 99)
			{
				UpdateProgressBar(this.progressBar1.Value + 1);
			}
			else
			{
				this.timer1.Stop();
				InstallationFailed(ResultCode.NONE);
			}

			if (this.progressBar1.Value > 70 && this.progressBar1.Value < 99)
			{
				this.timer1.Interval = this.timer1.Interval + 100;
			}
		}

		private void updateMgr_OnDownloadBegin()
		{                      
			// Off the UI thread this only re-posts itself; on the UI thread it does nothing
			// further.
			if (this.InvokeRequired)
			{
                this.BeginInvoke(new AppScanUpdateManager.OnBeginEventHandler(updateMgr_OnDownloadBegin));
				return;
			}
		}

		private void updateMgr_OnDownloadComplete(int resultCode)
		{ 
			if (this.InvokeRequired)
			{
				AppScanUpdateManager.OnCompleteEventHandler occ = new AppScanUpdateManager.OnCompleteEventHandler(updateMgr_OnDownloadComplete); 
				object[] oj = {resultCode};
				this.BeginInvoke(occ, oj);
				return;
			}

			// Failure leaves the download stage and offers Retry; success disables Install, so the
			// running install cannot be cancelled from the button, and starts it on the UI thread.
			if (resultCode != (int)UpdateErrors.SUCCESS)	//failed
			{
				this.labelstatus.Text		= Strings.Instance.GetString("labelstatus.DownloaddingFailed");
				this.labelUpdateInfo.Text	= updateMgr.ErrorDescription;
				EnableRetry(true);
				ShowProgressBar(false);
			}
			else //success
			{
				this.buttonInstall.Enabled = false;
				this.updateMgr.ExecuteUpdate();
			}
		}

		private void updateMgr_OnProgressChanged(int bytes, int percent, string transferRate, string timeRemaining)
		{
			if (this.InvokeRequired)
			{
				AppScanUpdateManager.OnProgressChangedEventHandler occ = new AppScanUpdateManager.OnProgressChangedEventHandler(updateMgr_OnProgressChanged);
				object[] oj = {bytes, percent, transferRate, timeRemaining};
				this.BeginInvoke(occ, oj);
				return;
			}

			UpdateProgressBar(percent);
		}

		private void updateMgr_OnUpdateBegin()
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new AppScanUpdateManager.OnBeginEventHandler(updateMgr_OnUpdateBegin));
				return;
			}

			// Product and major updates close the dialog at once; the handler is removed first so
			// the manager's completion event is not delivered to the closed form.
			if (this.updateMgr.InitializedType == UpdateType.ProductUpdate || this.updateMgr.InitializedType == UpdateType.MajorUpdate)
			{
				// The installer's end no longer reaches the closed dialog.
				this.updateMgr.OnUpdateComplete	-= new AppScanUpdateManager.OnCompleteEventHandler(updateMgr_OnUpdateComplete);
				this.Close();
			}
			else
			{
				// A security install reports no progress of its own, so the bar restarts at 0 and
				// timer1 starts advancing it at 50 ms per step.
				this.labelProgressStatus.Text				= Strings.Instance.GetString("labelProgressStatus.Installing");
				UpdateProgressBar(0);

				this.labelUpdateInfo.Visible				= false;
				this.labelProgressStatus.Text				= Strings.Instance.GetString("labelProgressStatus.Installing");

				this.timer1.Enabled							= true;
				this.timer1.Interval						= 50;
				this.timer1.Start();
			}
		}

		/// <summary>
		/// Errors while checking or deleting are ignored; called on Load and before each retry.
		/// </summary>
		private void DeleteSecurityUpdateResultFile()
		{
			try
			{
				string updateFile = System.IO.Path.GetTempPath() + AppScanUpdates.securityUpdateResult;
				System.IO.FileInfo file = new System.IO.FileInfo(updateFile);
				if (file.Exists)
					file.Delete();
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Reads the result file from the temp folder in 1024-byte chunks, each decoded as a whole.
		/// A chunk such as "0;Name.ext" gives result 0 and name "Name", which must equal the third
		/// space-separated word of UpdateName (for "A B C D", "C"); only then is the code taken. No
		/// file, no match or any exception yields NONE.
		/// </summary>
		private ResultCode SecurityUpdateResult()
		{
			ResultCode returnCode = ResultCode.NONE;
			System.IO.FileInfo file = null;
			try
			{
				string updateFile = System.IO.Path.GetTempPath() + AppScanUpdates.securityUpdateResult;
				file = new System.IO.FileInfo(updateFile);
				if (file.Exists)
				{
					using (System.IO.FileStream fs = file.OpenRead())
					{	
						byte[] b = new byte[1024];
						System.Text.UTF8Encoding temp = new System.Text.UTF8Encoding(true);
						while (fs.Read(b, 0, b.Length) > 0) 
						{
							// The test is > 0, so a chunk that begins with the separator is
							// skipped.
							if (temp.GetString(b).IndexOf(";") > 0)
							{
								string[] info = temp.GetString(b).Split(';');
								int result		= Int32.Parse(info[0]);
								
								string resultFileName = info[1].Substring(0, info[1].LastIndexOf("."));
								string[] name = this.updateMgr.UpdateName.Split(' ');

								if (resultFileName.Equals(name[2]))
								{
									returnCode = (ResultCode)result;
								}
							}
						}
						fs.Close();
					}
				}
			}
			catch (System.Exception)
			{
				return returnCode;
			}	
			finally
			{
				// The file is deleted whenever the FileInfo was built, whether or not a result was
				// found, so each result is read only once.
				if (file != null)
					DeleteSecurityUpdateResultFile();
			}
			return returnCode;
		}

		/// <summary>
		/// Ends the install stage: the simulated progress is stopped and disposed and Close and the
		/// log viewer come back.
		/// </summary>
		private void updateMgr_OnUpdateComplete(int returnCode)
		{
			if (this.InvokeRequired)
			{
				AppScanUpdateManager.OnCompleteEventHandler occ = new AppScanUpdateManager.OnCompleteEventHandler(updateMgr_OnUpdateComplete);
				object[] oj = {returnCode};
				this.BeginInvoke(occ, oj);
				return;
			}

			this.buttonClose.Enabled = true;
			this.buttonViewUpdatesLog.Enabled = true;
			this.timer1.Stop();
			this.timer1.Enabled=false;
			this.timer1.Dispose();
			
			if (returnCode == (int)UpdateErrors.SUCCESS)
			{
				// Only a security update is checked against its result file; a success code from
				// the manager alone is not enough, and any result other than SUCCESS is reported
				// as a failure.
				if (this.updateMgr.InitializedType == UpdateType.SecurityUpdate)
				{
					ResultCode result = SecurityUpdateResult();
					if (result != ResultCode.SUCCESS)
					{
						InstallationFailed(result);
						return;
					}

					// Fills the bar from wherever the timer left it up to 100.
					for(int i = this.progressBar1.Value; i <= 100; i++)
					{
						UpdateProgressBar(i);
					}

					this.labelProgressStatus.Text = Strings.Instance.GetString("labelProgressStatus.InstallingComplete");
				}

				this.buttonClose.Text				= Strings.Instance.GetString("Global.buttonFinish");
				this.labelstatus.Text				= Strings.Instance.GetString("labelstatus.InstallingComplete"); 
				this.labelUpdateInfo.Visible		= true;
				this.labelUpdateInfo.Text			= Strings.Instance.GetString("labelUpdateInfo.InstallingComplete");
			
				// The checkbox mirrors the stored "close when finished" setting, so a successful
				// install can close the dialog with no click.
				if (this.checkBoxClose.Checked)
				{
					Close();
				}
			}
			else
			{
				InstallationFailed(ResultCode.NONE);
			}
		}

		private void AppScanUpdates_Load(object sender, System.EventArgs e)
		{
			DeleteSecurityUpdateResultFile();
			// Setting Checked fires checkBoxClose_CheckedChanged, which writes the same value
			// straight back to the registry.
			this.checkBoxClose.Checked		= this.CloseUpdateWhenFinished;
			this.checkBoxClose.Visible		= false;

			CheckForConnection();
		}

		private void CheckForConnection()
		{
			// If the reset did not finish within 50 seconds, NoConnection has already shown the
			// failure and offered Retry.
			if (!WaitForCallBack(ref resetCallback, 50))
				return;

			AsyncCallback cb			= new AsyncCallback(ConnectionCallback);
			AppScanUpdateManager.CheckDelegate cd = new AppScanUpdateManager.CheckDelegate(this.updateMgr.CheckConnection);
			// The check runs on a pool thread through the delegate's BeginInvoke;
			// ConnectionCallback receives its result.
			cd.BeginInvoke(cb, null);
		}

		private void ConnectionCallback(IAsyncResult result)
		{
			try
			{
				// The delegate is recovered from the AsyncResult so EndInvoke can return the bool;
				// an exception thrown by CheckConnection surfaces at EndInvoke and is shown
				// through AgentError.
				System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult) result;
				AppScanUpdateManager.CheckDelegate del = (AppScanUpdateManager.CheckDelegate) asyncResult.AsyncDelegate;
				
				bool connected = del.EndInvoke(result);

				if (connected)
				{
					Connected();
				}
				else
				{
					NoConnection();
				}
			}
			catch (Exception exp)
			{
				AgentError(exp.Message);
			}	
		}

		private delegate void EmptyDelegate();
		/// <summary>
		/// Uses Invoke, not BeginInvoke, so a caller off the UI thread waits until the status text
		/// and Retry state are set.
		/// </summary>
		private void NoConnection()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new EmptyDelegate(NoConnection));
				return;
			}

			this.labelstatus.Text = Strings.Instance.GetString("labelstatus.NoConnection");
            EnableRetry(true);
			this.buttonInstall.Enabled = true;
		}

		private void Connected()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new EmptyDelegate(Connected));
				return;
			}

			this.labelstatus.Text = Strings.Instance.GetString("labelstatus.Connected");
			// Runs on the UI thread, reached through Invoke from ConnectionCallback, so the
			// following wait for messages runs there too.
			CheckForMessages();	
		}

		private void CheckForMessages()
		{
            AsyncCallback cb			= new AsyncCallback(MessagesCallback);
			AppScanUpdateManager.CheckDelegate cd = new AppScanUpdateManager.CheckDelegate(this.updateMgr.CheckForMessages);
			cd.BeginInvoke(cb, null);
			// Waits up to 100 seconds; on timeout NoConnection sets retry, which MessagesCallback
			// then checks.
			WaitForCallBack(ref messageCallback, 100);
		}

		private void MessagesCallback(IAsyncResult result)
		{
			try
			{
				// The flag is raised before EndInvoke, so the waiting loop can stop as soon as the
				// callback starts.
				this.messageCallback = true;
				System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult) result;
				AppScanUpdateManager.CheckDelegate del = (AppScanUpdateManager.CheckDelegate) asyncResult.AsyncDelegate;

				bool newMessage	= del.EndInvoke(result);
				
				// A result that comes after the wait already timed out is dropped and the flag
				// cleared, leaving the Retry state shown by NoConnection as it is.
				if (this.retry)	// connection failed or timeout expired
				{
					messageCallback = false;
					return;
				}
				
				if (newMessage)
				{
					// Runs on the callback's thread; GetEnumUpdates then waits there for the
					// update list.
					ShowCheckBoxClose();
					GetEnumUpdates();
				}
				else
				{
					NoUpdatesFound();
				}
            }
			catch (Exception exp)
			{
				AgentError(exp.Message);
			}
		}

		private void ShowCheckBoxClose()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker(ShowCheckBoxClose));
				return;
			}
			this.checkBoxClose.Visible = true;
		}

		private void NoUpdatesFound()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new EmptyDelegate(NoUpdatesFound));
				return;
			}
			
			this.labelstatus.Text = Strings.Instance.GetString("labelstatus.NoUpdatesFound");
		}

		/// <summary>
		/// Raised by GetEnumUpdatesCallback and polled by GetEnumUpdates, in the same way as
		/// messageCallback.
		/// </summary>
		private bool enumCallBack = false;
		private void GetEnumUpdates()
		{
			AsyncCallback cb			= new AsyncCallback(GetEnumUpdatesCallback);
			AppScanUpdateManager.GetUpdatesDelegate cd	= new AppScanUpdateManager.GetUpdatesDelegate(this.updateMgr.GetEnumUpdates);
			cd.BeginInvoke(cb, null);
			WaitForCallBack(ref enumCallBack, 100);
		}

		private void GetEnumUpdatesCallback(IAsyncResult result)
		{
			try
			{
				enumCallBack = true;
				System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult) result;
				AppScanUpdateManager.GetUpdatesDelegate del = (AppScanUpdateManager.GetUpdatesDelegate) asyncResult.AsyncDelegate;

				bool newUpdates = del.EndInvoke(result);
				
				if (this.retry)	// connection failed or timeout expired
				{
					enumCallBack = false;
					return;
				}

				// Index 0 means "none" for each kind. A major update is offered first and used
				// only if the user presses OK; otherwise a product update is preferred, then a
				// security update.
				if (newUpdates && this.updateMgr.UpdatesCount > 0)
				{
					int index = this.updateMgr.MajorUpdateIndex;
					if (index != 0)
					{
						// The message box is shown on the UI thread through Invoke, and this
						// thread waits for the user's answer.
						if (MajorUpdateMessageBox() == DialogResult.OK)
						{
							InitializeUpdate(index);
						}
						else
						{
							InitializeUpdate();
						}
					}
					else
					{
						InitializeUpdate();
					}
				}
				else
				{
                    NoUpdatesFound();
				}
            }
			catch (Exception exp)
			{
				AgentError(exp.Message);
			}
			
		}

		/// <summary>
		/// Picks the product update if there is one, else the security update, else reports that
		/// none was found.
		/// </summary>
		private void InitializeUpdate()
		{
			int index = updateMgr.ProductUpdateIndex;
			if (index != 0)
			{
				InitializeUpdate(index);
				return;
			}

			index = updateMgr.SecurityUpdateIndex;
			if (index != 0)
			{
				InitializeUpdate(index);
				return;
			}

			NoUpdatesFound();	
		}

		private delegate void InitializeUpdateDelegate(int index);
		/// <summary>
		/// Called from callback threads, so it re-posts itself to the UI thread before the manager
		/// initializes the chosen update.
		/// </summary>
		private void InitializeUpdate(int index)
		{ 
			if (this.InvokeRequired)
			{
				InitializeUpdateDelegate occ = new InitializeUpdateDelegate(InitializeUpdate);
				object[] oj = {index};
				this.BeginInvoke(occ, oj);
				return;
			}

			Cursor.Current = Cursors.WaitCursor;
			updateMgr.InitializeUpdateForInstall(index);
			Cursor.Current = Cursors.Default;
			
			UpdateFound(updateMgr.InitializedType);		
		}

		private void UpdateFound(UpdateType updateType)
		{
			this.buttonInstall.Enabled = true;
            this.buttonInstall.Focus();

			// UpdateType.None only enables and focuses Install and leaves the labels as they are.
			if (updateType != UpdateType.None)
			{
				this.labelUpdateInfo.Text	= String.Format(Strings.Instance.GetString("labelUpdateInfo.UpdateInfo"), this.updateMgr.UpdateName, this.updateMgr.UpdateDownloadSize);
				this.labelUpdateInfo.Visible = true;
			}
			
			if (updateType == UpdateType.SecurityUpdate)
			{
				this.labelstatus.Text	= Strings.Instance.GetString("labelstatus.SecurityUpdate");

				// Auto-install needs both the startup argument and the stored setting; it applies
				// to security updates only.
				if (this.StartInstallAutomatically)
				{
					StartDownload();
				}
			}
			else if (updateType == UpdateType.ProductUpdate)
			{
				this.labelstatus.Text	= Strings.Instance.GetString("labelstatus.ServicePack");
				this.labelProductUpdate.Visible = true;
				// For product and major updates the close-when-finished box is disabled, since the
				// dialog closes by itself when their install begins.
				this.checkBoxClose.Enabled = false;
			}
			else if (updateType == UpdateType.MajorUpdate)
			{
				this.labelstatus.Text	= Strings.Instance.GetString("labelstatus.MajorUpdate");
				this.labelProductUpdate.Visible = true;
				this.checkBoxClose.Enabled = false;
			}
		}
		
		private delegate DialogResult MajorUpdateMessageBoxDelegate();
		private DialogResult MajorUpdateMessageBox()
		{			
			if (this.InvokeRequired)
			{
				return (DialogResult)this.Invoke(new MajorUpdateMessageBoxDelegate(MajorUpdateMessageBox));
			}

			return MessageBox.Show(this, 
				Strings.Instance.GetString("AppScanUpdates.NewMajorUpdate"), 
				Strings.Instance.GetString("AppScanUpdates.title"), 
				MessageBoxButtons.OKCancel, 
				MessageBoxIcon.Information); 
		}

		/// <summary>
		/// Any type other than security or product, including None, gets the major-update status
		/// text.
		/// </summary>
		private void StartDownload()
		{
			if (this.updateMgr.InitializedType == UpdateType.SecurityUpdate)
			{
				this.labelstatus.Text = Strings.Instance.GetString("labelstatus.StartingDownloadSecurityUpdate"); 
			}
			else if(this.updateMgr.InitializedType == UpdateType.ProductUpdate)
			{
				this.labelstatus.Text = Strings.Instance.GetString("labelstatus.StartingDownloadServicePack"); 
			}
			else
			{
				this.labelstatus.Text = Strings.Instance.GetString("labelstatus.StartingDownloadMajorUpdate"); 
			}

			this.buttonInstall.Enabled						= true;
			// While downloading, the Install button shows Cancel and Close and the log viewer are
			// disabled; buttonInstall_Click sees DownloadInProgress and cancels.
			this.buttonInstall.Text							= Strings.Instance.GetString("Global.buttonCancel");
			this.buttonViewUpdatesLog.Enabled = false;
			this.buttonClose.Enabled						= false;

			ShowProgressBar(true);
			UpdateProgressBar(0);
			this.labelProgressStatus.Text					= Strings.Instance.GetString("labelProgressStatus.Downloading");

			this.updateMgr.DownloadUpdate();
		}

		private void buttonViewUpdatesLog_Click(object sender, System.EventArgs e)
		{
			string installationDir = AppScanInstallationDir;
			// Nothing happens if the install directory is unknown; the stored directory is joined
			// without a separator, so it must end in a backslash.
			if (installationDir != string.Empty)
			{
				string updatesLog = installationDir + @"Logs\AppScanUpdates.log";
				Log log = new Log(updatesLog,Log.LogType.Updates);
				log.ShowDialog();
			}
		}

		private void checkBoxClose_CheckedChanged(object sender, System.EventArgs e)
		{
			// Persists every change right away, including the one caused when Load sets the box.
			this.CloseUpdateWhenFinished = this.checkBoxClose.Checked;
		}

	
		/// <summary>
		/// Empty when the key or value is missing or cannot be read.
		/// </summary>
		private string AppScanInstallationDir
		{
			get
			{
				Microsoft.Win32.RegistryKey key = null;
				string keyName                  = @"Software\Ralvelia\AppScan";
				string dirName					= "AppScanDir";
				try
				{
					key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName, false);

					if (key != null)
					{
						object temp = key.GetValue(dirName);
						if (temp != null)
						{
							
							return temp.ToString();
							
						}
					}
					return string.Empty;
				}
				catch
				{
					return string.Empty;
				}
				finally
				{
					if (key != null)
						key.Close();
				}
			}
		}

		private bool StartInstallAutomatically
		{
			get
			{
				// True only when started with the startup argument and the stored flag reads "1".
				return (this.calledFromStartup && this.GetUpdatesRegistry(AppScanUpdates.AutoInstallSecurityUpdate));
			}
		}

		private bool CloseUpdateWhenFinished
		{
			get 
			{
				return this.GetUpdatesRegistry(AppScanUpdates.CloseUpdate);
			}
			set
			{
				Microsoft.Win32.RegistryKey key = null;
				string keyName	= AppScanUpdates.UpdatesRegistryPath;
				string keyValue = AppScanUpdates.CloseUpdate;
				try
				{
					// The key is opened, not created, so nothing is saved when it does not exist;
					// write errors are ignored.
					key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyName, true);

					if (key != null)
					{	
						key.SetValue(keyValue, value ? 1 : 0);
					}	
				}
				catch
				{
				}
				finally
				{
					if (key != null)
						key.Close();
				}
			}
		}

		/// <summary>
		/// Returns true only when the value's string form is exactly "1"; a missing key or value,
		/// any other value, or a read error gives false.
		/// </summary>
		private bool GetUpdatesRegistry(string keyname)
		{
			Microsoft.Win32.RegistryKey key = null;
			string keyName = AppScanUpdates.UpdatesRegistryPath;
			try
			{
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyName, false);

				if (key != null)
				{
					object temp = key.GetValue(keyname);
					if (temp != null)
					{
						return temp.ToString() == "1";
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
			finally
			{
				if (key != null)
					key.Close();
			}
		}

		private string GetProductCode()
		{
			Microsoft.Win32.RegistryKey key = null;
			string keyName = @"Software\Ralvelia\AppScan";
			string value   = @"ProductGUID";
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName, false);

				if (key != null)
				{
					object temp = key.GetValue(value);
					if (temp != null)
					{
						return temp.ToString();
					}
				}
				return string.Empty;
			}
			catch
			{
				return string.Empty;
			}
			finally
			{
				if (key != null)
					key.Close();
			}
		}

		private void buttonHelp_Click(object sender, System.EventArgs e)
		{
			string installationDir	= AppScanInstallationDir;
			// With no install directory this becomes a relative path under the current directory.
			string helpFile			= installationDir + @"Docs\" + AppScanUpdates.OnlineHelpFile;

			Help.ShowHelp(this, helpFile, HelpNavigator.TopicId, "1246");
		}

		private void AppScanUpdates_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// F1 reaches the form because KeyPreview is set in InitializeComponent.
			if (e.KeyCode == Keys.F1)
				buttonHelp_Click(sender, new EventArgs());
		}

		private void AppScanUpdates_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Cursor	= Cursors.WaitCursor;
			
			if (updateMgr != null)
			{
                // Closing cancels whatever download or install the manager is running.
                updateMgr.CancelUpdate();
				// An installer still running no longer reaches the closed dialog when it ends.
				updateMgr.OnUpdateComplete	-= new AppScanUpdateManager.OnCompleteEventHandler(updateMgr_OnUpdateComplete);
			}
		}
	}
}
