/*
 * Drives the AppScanUpdates dialog as a user would. Each test runs under Fixture.Run, which gives
 * it a new feed folder, registry values and installation root. The test opens the dialog with
 * Fixture.Open and pumps its message loop with Fixture.Until or Fixture.Status until a control
 * shows the expected text. Feed updates are shell scripts that the stub Update.Execute runs with
 * /bin/sh, so a script's exit code and the result file it writes through Fixture.Result steer each
 * outcome. Message boxes are answered with Fixture.Answer, and a few private members (updateMgr,
 * _OnUpdateComplete, Main, the static handlers) are reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AppScanUpdates.Tests
{
	/// <summary>
	/// The dialog's jobs, as a user runs them: the dialog made by its own constructor, driven by
	/// its own buttons, against a feed and registry values made by the test.
	/// </summary>
	public class DialogTests
	{
		/// <summary>
		/// The UI culture is saved before opening the dialog and put back as soon as the de-DE
		/// check passes; the texts asserted afterwards are English literals.
		/// </summary>
		[Fact]
		public void OpensLocalizedWithItsTexts()
		{
			Fixture.Run(fixture =>
			{
				System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
				// Fixture.Set records an undo: the constructor already created this key, so
				// Dispose deletes only the Culture value again.
				fixture.Set(Registry.LocalMachine, @"Software\Ralvelia\AppScan", "Culture", "de-DE");
				AppScanUpdates dialog = Fixture.Open();
				Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
				Thread.CurrentThread.CurrentUICulture = culture;
				Assert.Equal("AppScan Updates", dialog.Text);
				Assert.Equal("Status:", Fixture.Find<Label>(dialog, "labelUpdateStatus").Text);
				Assert.Equal("View log", Fixture.Find<Button>(dialog, "buttonViewUpdatesLog").Text);
				Assert.Equal("Help", Fixture.Find<Button>(dialog, "buttonHelp").Text);
			});
		}

		[Fact]
		public void UnknownProductHasNoConnection()
		{
			Fixture.Run(fixture =>
			{
				// The feed folder still exists, so the stub's CanConnect holds, but IsConnectedEx
				// fails for the product without its subfolder.
				Directory.Delete(Path.Combine(fixture.Feed, Fixture.Product));
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.NoConnection");
				// Waits for the button text separately, because it may change after the status
				// label does.
				Fixture.Until(() => Fixture.Find<Button>(dialog, "buttonInstall").Text == "Retry");
			});
		}

		[Fact]
		public void RetryConnectsAgain()
		{
			Fixture.Run(fixture =>
			{
				// With DW_UPDATE_FEED unset, the stub's CanConnect is false.
				Environment.SetEnvironmentVariable("DW_UPDATE_FEED", null);
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.NoConnection");
				Environment.SetEnvironmentVariable("DW_UPDATE_FEED", fixture.Feed);
				fixture.AddUpdate("AppScan Update SU1", "exit 0");
				// A stale result file is written before Retry; the next assert expects the click
				// to remove it before anything is installed.
				File.WriteAllText(Fixture.ResultFile, "0;SU1.exe");
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Assert.False(File.Exists(Fixture.ResultFile));
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
			});
		}

		[Fact]
		public void MajorUpgradeDeclinedFallsBackToProductUpdate()
		{
			Fixture.Run(fixture =>
			{
				fixture.AddUpdate("AppScan Update SU1", "exit 0");
				fixture.AddUpdate("AppScan Product Update 2", "exit 0");
				// The stub lists feed files in ordinal order, so the major update ("AppScan M…")
				// comes before the product update ("AppScan P…") and the security update ("AppScan
				// U…").
				fixture.AddUpdate("AppScan Major Update 9", "exit 0");
				AppScanUpdates dialog = Fixture.Open();
				// Declining the major-update question is expected to fall back to the product
				// update, the next kind in line.
				Assert.Equal(Fixture.Text("AppScanUpdates.NewMajorUpdate"), Fixture.Answer(DialogResult.Cancel));
				Fixture.Status(dialog, "labelstatus.ServicePack");
				Assert.StartsWith("AppScan Product Update 2 (", Fixture.Find<Label>(dialog, "labelUpdateInfo").Text);
				Assert.True(Fixture.Find<Label>(dialog, "labelProductUpdate").Visible);
				Assert.False(Fixture.Find<CheckBox>(dialog, "checkBoxClose").Enabled);
			});
		}

		[Fact]
		public void SecurityUpdateInstalls()
		{
			Fixture.Run(fixture =>
			{
				// The installer writes "0;SU1.exe" to the result file and exits 0.
				fixture.AddUpdate("AppScan Update SU1", Fixture.Result("0;SU1.exe"));
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Fixture.Status(dialog, "labelstatus.InstallingComplete");
				Assert.Equal("Finish", Fixture.Find<Button>(dialog, "buttonClose").Text);
			});
		}

		[Fact]
		public void SecurityResultFileDecidesTheOutcome()
		{
			Fixture.Run(fixture =>
			{
				fixture.AddUpdate("AppScan Update SU1", "exit 0");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				// Each row pairs result-file content with the enum name that SecurityUpdateResult
				// should return. Codes 0 to 3 map to named results. A different installer name
				// (SU2.exe) or a malformed leading ";" gives NONE.
				string[,] cases = {
					{ "0;SU1.exe", "SUCCESS" }, { "1;SU1.exe", "APPSCAN_NOT_INSTALLED" }, { "2;SU1.exe", "REPLACE_FILES_FAILED" },
					{ "3;SU1.exe", "VERSION_TOO_OLD" }, { "0;SU2.exe", "NONE" }, { ";0;SU1.exe", "NONE" } };
				for (int i = 0; i < cases.GetLength(0); i++)
				{
					File.WriteAllText(Fixture.ResultFile, cases[i, 0]);
					// The result is compared by its name, so the test does not depend on the
					// enum's numeric values, and each read must delete the file.
					Assert.Equal(cases[i, 1], Fixture.Call(dialog, "SecurityUpdateResult").ToString());
					Assert.False(File.Exists(Fixture.ResultFile));
				}
				// With the file gone, the result is NONE.
				Assert.Equal("NONE", Fixture.Call(dialog, "SecurityUpdateResult").ToString());
			});
		}

		[Fact]
		public void MajorUpgradeClosesTheDialogAsItInstalls()
		{
			Fixture.Run(fixture =>
			{
				string ran = Path.Combine(fixture.Root, "ran");
				// The script sleeps 1 s before touching ran, so seeing the dialog disposed first
				// shows it closed while the installer was still running.
				fixture.AddUpdate("AppScan Major Update 9", "sleep 1; touch '" + ran + "'");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Answer(DialogResult.OK);
				Fixture.Status(dialog, "labelstatus.MajorUpdate");
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Fixture.Until(() => dialog.IsDisposed);
				Fixture.Until(() => File.Exists(ran));
			});
		}
		[Fact]
		public void FailedInstallerShowsTheServiceDescription()
		{
			Fixture.Run(fixture =>
			{
				// The script leaves a success result but exits 3; the test expects the exit code
				// to decide the outcome.
				fixture.AddUpdate("AppScan Update SU1", Fixture.Result("0;SU1.exe") + "; exit 3");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Fixture.Status(dialog, "labelstatus.UpdateNotInstalled");
				// This text is the stub's errorDescription, built from the downloaded file's name
				// and the exit code.
				Assert.Equal("The installer AppScan Update SU1.sh ended with code 3.", Fixture.Find<Label>(dialog, "labelUpdateInfo").Text);
				Assert.Equal("Retry", Fixture.Find<Button>(dialog, "buttonInstall").Text);
			});
		}

		[Fact]
		public void InstallThatOutlastsItsProgressFailsOnce()
		{
			Fixture.Run(fixture =>
			{
				string ran = Path.Combine(fixture.Root, "ran");
				// The 5 s sleep keeps the installer running long after the simulated progress has
				// been forced near its end.
				fixture.AddUpdate("AppScan Update SU1", "sleep 5; touch '" + ran + "'");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				Button install = Fixture.Find<Button>(dialog, "buttonInstall");
				install.PerformClick();
				Fixture.Until(() => Fixture.Find<Label>(dialog, "labelProgressStatus").Text == Fixture.Text("labelProgressStatus.Installing"));
				// the simulated progress brought near its end, where the install is taken as failed
				Fixture.Find<ProgressBar>(dialog, "progressBar1").Value = 98;
				Fixture.Status(dialog, "labelstatus.UpdateNotInstalled");
				install.PerformClick();
				// After Retry, the 500 ms wait gives a late completion from the first installer
				// time to arrive; the status and the button text must stay unchanged.
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				DateTime later = DateTime.Now.AddMilliseconds(500);
				Fixture.Until(() => DateTime.Now > later);
				Assert.Equal(Fixture.Text("labelstatus.SecurityUpdate"), Fixture.Find<Label>(dialog, "labelstatus").Text);
				Assert.Equal("Install", install.Text);
				// the installer's end no longer reaches the closed dialog (whose BeginInvoke would throw)
				AppScanUpdateManager manager = (AppScanUpdateManager)typeof(AppScanUpdates).GetField("updateMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
				dialog.Close();
				// Closing the dialog is expected to clear the manager's private _OnUpdateComplete
				// handler.
				Assert.Null(typeof(AppScanUpdateManager).GetField("_OnUpdateComplete", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager));
				// Waiting for ran lets the installer finish before Dispose deletes Root.
				Fixture.Until(() => File.Exists(ran));
			});
		}

		[Fact]
		public void DownloadCanBeCanceled()
		{
			Fixture.Run(fixture =>
			{
				// a name of its own: the canceled download may still be ending as the next test downloads
				fixture.AddUpdate("AppScan Update SU2", "exit 0");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				Button install = Fixture.Find<Button>(dialog, "buttonInstall");
				ProgressBar progress = Fixture.Find<ProgressBar>(dialog, "progressBar1");
				install.PerformClick();
				// The stub writes the file in ten steps, 150 ms apart, so a value above 0 leaves
				// the download running when the second click cancels it.
				Fixture.Until(() => progress.Value > 0);
				// On cancel, the stub deletes the partial file and raises no OnDownloadComplete.
				install.PerformClick();
				Fixture.Status(dialog, "labelstatus.DownloadCanceled");
				Assert.False(progress.Visible);
				Assert.Equal("Retry", install.Text);
			});
		}

		[Fact]
		public void DownloadFailureShowsTheServiceDescription()
		{
			Fixture.Run(fixture =>
			{
				string file = fixture.AddUpdate("AppScan Update SU1", "exit 0");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				// Deleting the feed file after enumeration makes the stub's File.ReadAllBytes
				// throw. That gives result code 1, and the exception message becomes the error
				// description.
				File.Delete(file);
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Fixture.Status(dialog, "labelstatus.DownloaddingFailed");
				// The message contains the file's path, which holds the subject.
				Assert.Contains("AppScan Update SU1", Fixture.Find<Label>(dialog, "labelUpdateInfo").Text);
				Assert.Equal("Retry", Fixture.Find<Button>(dialog, "buttonInstall").Text);
			});
		}

		[Fact]
		public void StartUpInstallsSecurityUpdateAutomatically()
		{
			Fixture.Run(fixture =>
			{
				fixture.Set(Registry.CurrentUser, Fixture.OneClickUpdate, "AutoInstallSecurityUpdate", 1);
				fixture.AddUpdate("AppScan Update SU1", Fixture.Result("0;SU1.exe"));
				// AutoInstallSecurityUpdate = 1 together with the "CalledFromStartUp" argument is
				// expected to install without a click.
				AppScanUpdates dialog = Fixture.Open("CalledFromStartUp");
				Fixture.Status(dialog, "labelstatus.InstallingComplete");
			});
		}

		/// <summary>
		/// CloseUpdate = 1 should show the box checked and close the dialog once the install ends.
		/// </summary>
		[Fact]
		public void ClosesWhenFinishedAsStored()
		{
			Fixture.Run(fixture =>
			{
				fixture.Set(Registry.CurrentUser, Fixture.OneClickUpdate, "CloseUpdate", 1);
				fixture.AddUpdate("AppScan Update SU1", Fixture.Result("0;SU1.exe"));
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				Assert.True(Fixture.Find<CheckBox>(dialog, "checkBoxClose").Checked);
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Fixture.Until(() => dialog.IsDisposed);
			});
		}

		[Fact]
		public void CloseChoiceIsStoredOnlyWhereTheKeyExists()
		{
			Fixture.Run(fixture =>
			{
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.NoUpdatesFound");
				CheckBox close = Fixture.Find<CheckBox>(dialog, "checkBoxClose");
				close.Checked = true;
				Assert.Equal(1, Registry.CurrentUser.OpenSubKey(Fixture.OneClickUpdate).GetValue("CloseUpdate"));
				// With the key tree deleted, unchecking must not create it again. Dispose's undo
				// copes with the missing key: DeleteSubKeyTree with false ignores it, and
				// CreateSubKey makes it anew.
				Registry.CurrentUser.DeleteSubKeyTree(Fixture.OneClickUpdate);
				close.Checked = false;
				Assert.Null(Registry.CurrentUser.OpenSubKey(Fixture.OneClickUpdate));
			});
		}

		[Fact]
		public void ViewLogShowsTheLastThousandLines()
		{
			Fixture.Run(fixture =>
			{
				string file = Path.Combine(fixture.Root, "Logs", "AppScanUpdates.log");
				File.WriteAllLines(file, Enumerable.Range(1, 1500).Select(i => "line " + i));
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.NoUpdatesFound");
				// opened and closed many times: a Log window that writes its text box from its reading
				// thread breaks a few opens in a hundred under Mono
				string shown = null;
				for (int i = 0; i < 100; i++)
				{
					shown = Fixture.LogText(() => Fixture.Find<Button>(dialog, "buttonViewUpdatesLog").PerformClick());
				}
				Assert.StartsWith("Displaying the last 1000 lines of " + fixture.Root + @"/Logs\AppScanUpdates.log :" + Environment.NewLine + "line 501" + Environment.NewLine, shown);
				Assert.EndsWith("line 1500" + Environment.NewLine + Environment.NewLine, shown);
			});
		}

		[Fact]
		public void CloseCancelsTheDownloadAndEnds()
		{
			Fixture.Run(fixture =>
			{
				string ran = Path.Combine(fixture.Root, "ran");
				fixture.AddUpdate("AppScan Update SU1", "touch '" + ran + "'");
				AppScanUpdates dialog = Fixture.Open();
				Fixture.Status(dialog, "labelstatus.SecurityUpdate");
				ProgressBar progress = Fixture.Find<ProgressBar>(dialog, "progressBar1");
				Fixture.Find<Button>(dialog, "buttonInstall").PerformClick();
				Fixture.Until(() => progress.Value > 0);
				dialog.Close();
				Assert.True(dialog.IsDisposed);
				Thread.Sleep(2000);
				Assert.False(File.Exists(ran));
			});
		}

		/// <summary>
		/// Builds a delegate to a private static handler of AppScanUpdates. Static delegates to the
		/// same method compare equal, so -= removes the handler that Main added.
		/// </summary>
		private static Delegate Handler(Type type, string method)
		{
			return Delegate.CreateDelegate(type, typeof(AppScanUpdates).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
		}

		[Fact]
		public void UnhandledErrorShowsTheMessageAndEnds()
		{
			Fixture.Run(fixture =>
			{
				// Main runs with no arguments on a thread of its own, which holds its message loop
				// and the dialog.
				Thread program = new Thread(() => typeof(AppScanUpdates).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
				program.Start();
				AppScanUpdates dialog = null;
				Fixture.Until(() => (dialog = Fixture.OpenForms<AppScanUpdates>(f => true).FirstOrDefault()) != null && dialog.IsHandleCreated);
				bool thrown = false;
				// The Paint handler is added on the dialog's thread, and it throws only on its
				// first paint.
				dialog.Invoke(new MethodInvoker(delegate
				{
					dialog.Paint += delegate { if (!thrown) { thrown = true; throw new InvalidOperationException("fault"); } };
					dialog.Invalidate();
				}));
				Assert.Equal(Fixture.Text("AppScanUpdates.AgentException"), Fixture.Answer(DialogResult.OK));
				// Fixture's own ThreadException handler also caught the fault; clearing
				// WindowError keeps Run from failing the test with it.
				Assert.Equal("fault", Fixture.WindowError.Message);
				Fixture.WindowError = null;
				// Main's thread is expected to end within 10 s after the message box is answered.
				Assert.True(program.Join(10000));
				// the handlers that Main added would otherwise take the later tests' errors
				Application.ThreadException -= (ThreadExceptionEventHandler)Handler(typeof(ThreadExceptionEventHandler), "Application_ThreadException");
				AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Handler(typeof(UnhandledExceptionEventHandler), "AppDomain_UnhandledException");
			});
		}
	}
}
