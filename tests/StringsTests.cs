/*
 * Exercises Strings.Instance.SetFormStrings on one WinForms form whose controls, menus, combo
 * items, list columns and toolbar buttons each carry either a key like "Global.buttonHelp" or
 * plain text. Key-like texts must come back translated, while plain texts must be looked up under
 * a key built from the form name, control name and text, which LookedUp confirms by reading
 * Strings' private cache through reflection.
 */
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AppScanUpdates.Tests
{
	public class StringsTests
	{
		// whether Strings has looked the key up (it caches every key it is asked for)
		private static bool LookedUp(string key)
		{
			// Reflection on the private field name "cache"; if that field is renamed, GetField
			// returns null and the call below throws.
			FieldInfo cache = typeof(Strings).GetField("cache", BindingFlags.NonPublic | BindingFlags.Instance);
			return ((Hashtable)cache.GetValue(Strings.Instance)).ContainsKey(key);
		}

		[Fact]
		public void FormStringsFollowTheKeyRules()
		{
			Form form = new Form();
			form.Name = "AppScanUpdates";
			form.Text = "AppScanUpdates.title";
			Button tagged = new Button();
			tagged.Tag = "Global.buttonHelp";
			Button untagged = new Button();
			untagged.Name = "buttonViewUpdatesLog";
			ComboBox combo = new ComboBox();
			combo.Name = "combo";
			// The asserts expect "plain\t" to become "<null>", while its lookup key
			// "AppScanUpdates.combo.plain" carries no tab.
			combo.Items.AddRange(new object[] { "Global.buttonRetry", "plain\t" });
			TabControl tabs = new TabControl();
			TabPage page = new TabPage("labelTitle");
			tabs.TabPages.Add(page);
			ListView list = new ListView();
			list.Name = "list";
			list.Columns.Add("Global.buttonClose");
			list.Columns.Add("Name");
			ToolBar tools = new ToolBar();
			tools.Name = "tools";
			ToolBarButton tool = new ToolBarButton("Open");
			tool.Tag = "Global.buttonInstall";
			tools.Buttons.Add(tool);
			form.Controls.AddRange(new Control[] { tagged, untagged, combo, tabs, list, tools });
			form.Menu = new MainMenu(new[] { new MenuItem("Global.buttonCancel", new[] { new MenuItem("Global.buttonFinish") }) });

			Strings.Instance.SetFormStrings(form);

			Assert.Equal("AppScan Updates", form.Text);
			Assert.Equal("Help", tagged.Text);
			Assert.Equal("View log", untagged.Text);
			Assert.Equal("Retry", combo.Items[0]);
			Assert.Equal("<null>", combo.Items[1]);
			Assert.True(LookedUp("AppScanUpdates.combo.plain"));
			Assert.Equal("AppScan Updates", page.Text);
			Assert.Equal("Close", list.Columns[0].Text);
			Assert.True(LookedUp("AppScanUpdates.list.Name"));
			Assert.Equal("Install", tool.ToolTipText);
			Assert.True(LookedUp("AppScanUpdates.tools.Open"));
			Assert.Equal("Cancel", form.Menu.MenuItems[0].Text);
			Assert.Equal("Finish", form.Menu.MenuItems[0].MenuItems[0].Text);
			Assert.Equal(Shortcut.None, form.Menu.MenuItems[0].Shortcut);
			// An unknown key gives "<null>" instead of an exception.
			Assert.Equal("<null>", Strings.Instance.GetString("No.such.key"));
		}
	}
}
