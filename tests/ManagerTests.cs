/*
 * Exercises AppScanUpdateManager against the stub feed, and Localize against registry values set
 * through the fixture. Connect builds a manager for a product code and calls Reset; the first test
 * shows that CheckConnection fails without that call. The remaining tests read the manager's
 * indexes, enumerate updates, then download and install one while recording the codes its events
 * report.
 */
using System;
using System.Threading;
using Ralvelia.Utilities;
using Microsoft.Win32;
using Xunit;

namespace AppScanUpdates.Tests
{
	/// <summary>
	/// The manager as the dialog joins it to the update service, and Localize.
	/// </summary>
	public class ManagerTests
	{
		private static AppScanUpdateManager Connect(string product)
		{
			AppScanUpdateManager manager = new AppScanUpdateManager(product);
			manager.Reset();
			return manager;
		}

		[Fact]
		public void ConnectsOnlyToAKnownProduct()
		{
			Fixture.Run(fixture =>
			{
				// A manager that has not been Reset reports no connection.
				Assert.False(new AppScanUpdateManager(Fixture.Product).CheckConnection());
				Assert.True(Connect(Fixture.Product).CheckConnection());
				// "{unknown}" has no folder in the feed, so the stub's IsConnectedEx fails.
				Assert.False(Connect("{unknown}").CheckConnection());
				Environment.SetEnvironmentVariable("DW_UPDATE_FEED", null);
				Assert.False(Connect(Fixture.Product).CheckConnection());
			});
		}

		[Fact]
		public void IndexesAreOneBasedOnePerKind()
		{
			Fixture.Run(fixture =>
			{
				AppScanUpdateManager manager = Connect(Fixture.Product);
				fixture.AddUpdate("AppScan Update SU1", "exit 0");
				// Indexes stay 0, meaning none, until GetEnumUpdates runs, even though a file is
				// already in the feed.
				Assert.Equal(0, manager.SecurityUpdateIndex);
				Assert.True(manager.GetEnumUpdates());
				Assert.Equal(0, manager.MajorUpdateIndex);
				fixture.AddUpdate("AppScan Major Update 9", "exit 0");
				fixture.AddUpdate("AppScan Product Update 2", "exit 0");
				fixture.AddUpdate("Other Update", "exit 0");
				// Ordinal sorting gives 1 "AppScan Major Update 9", 2 "AppScan Product Update 2",
				// 3 "AppScan Update SU1" and 4 "Other Update".
				Assert.True(manager.GetEnumUpdates());
				Assert.Equal(4, manager.UpdatesCount);
				Assert.Equal(1, manager.MajorUpdateIndex);
				Assert.Equal(2, manager.ProductUpdateIndex);
				Assert.Equal(3, manager.SecurityUpdateIndex);
				manager.InitializeUpdateForInstall(2);
				Assert.Equal(UpdateType.ProductUpdate, manager.InitializedType);
				Assert.Equal("AppScan Product Update 2", manager.UpdateName);
				// "Other Update" matches no kind, so the type is None.
				manager.InitializeUpdateForInstall(4);
				Assert.Equal(UpdateType.None, manager.InitializedType);
			});
		}

		[Fact]
		public void DownloadAndInstallReportTheirCodes()
		{
			Fixture.Run(fixture =>
			{
				fixture.AddUpdate("AppScan Update SU1", "exit 7");
				AppScanUpdateManager manager = Connect(Fixture.Product);
				manager.GetEnumUpdates();
				manager.InitializeUpdateForInstall(manager.SecurityUpdateIndex);
				int downloaded = -1, installed = -1, percent = 0;
				manager.OnProgressChanged += (bytes, p, rate, remaining) => percent = p;
				manager.OnDownloadComplete += code => downloaded = code;
				manager.OnUpdateComplete += code => installed = code;
				manager.DownloadUpdate();
				Fixture.Until(() => downloaded != -1);
				Assert.Equal((int)UpdateErrors.SUCCESS, downloaded);
				// The stub's last progress step reports 10 × 10 = 100 percent.
				Assert.Equal(100, percent);
				manager.ExecuteUpdate();
				Fixture.Until(() => installed != -1);
				// The install code is the script's exit code, and the stub sets a description for
				// any nonzero code.
				Assert.Equal(7, installed);
				Assert.NotEqual(string.Empty, manager.ErrorDescription);
			});
		}

		[Fact]
		public void LocalizeTakesTheRegistryCulture()
		{
			Fixture.Run(fixture =>
			{
				System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
				fixture.Set(Registry.LocalMachine, @"Software\Ralvelia\AppScan", "Culture", "no-such-culture");
				// A name that is no culture makes the CultureInfo constructor throw.
				Assert.ThrowsAny<Exception>(() => Localize.Instance.Initialize());
				fixture.Set(Registry.LocalMachine, @"Software\Ralvelia\AppScan", "Culture", "fr-FR");
				Localize.Instance.Initialize();
				Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
				// The thread's UI culture is put back after the check.
				Thread.CurrentThread.CurrentUICulture = culture;
			});
		}
	}
}
