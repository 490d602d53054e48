/*
 * Opens the Log window directly on a file made under the fixture's Root. Each test waits with
 * Fixture.Shown until the window's reading thread has ended, then checks the title, the caret or
 * the header line.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AppScanUpdates.Tests
{
	public class LogTests
	{
		[Fact]
		public void AppScanLogShowsTheNewestLines()
		{
			Fixture.Run(fixture =>
			{
				string file = Path.Combine(fixture.Root, "AppScan.log");
				File.WriteAllLines(file, new[] { "first", "newest" });
				Log log = new Log(file, Log.LogType.AppScan);
				log.Show();
				TextBox box = Fixture.Find<TextBox>(log, "textBoxLog");
				Fixture.Until(() => Fixture.Shown(log));
				Assert.Equal("AppScan Log", log.Text);
				// The caret is expected on the text's last character, which puts the newest line
				// in view.
				Assert.Equal(box.Text.Length - 1, box.SelectionStart);
			});
		}

		/// <summary>
		/// The rows mark the boundary: 1000 lines give the "last 1000 lines" header, 999 lines show
		/// the whole file, and 0 writes no file at all.
		/// </summary>
		[Theory]
		[InlineData(1000, "Displaying the last 1000 lines of {0} :")]
		[InlineData(999, "Displaying {0} :")]
		[InlineData(0, "{0} not found")]
		public void HeaderTellsWhatIsShown(int lines, string header)
		{
			Fixture.Run(fixture =>
			{
				string file = Path.Combine(fixture.Root, "Updates.log");
				if (lines > 0)
				{
					File.WriteAllLines(file, Enumerable.Range(1, lines).Select(i => "line " + i));
				}
				Log log = new Log(file, Log.LogType.Updates);
				log.Show();
				Fixture.Until(() => Fixture.Shown(log));
				Assert.StartsWith(String.Format(header, file), Fixture.Find<TextBox>(log, "textBoxLog").Text);
			});
		}
	}
}
