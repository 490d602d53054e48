using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The dialog's message loop runs on the test's thread, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppScanUpdates.Tests
{
	/// <summary>
	/// What a test makes and removes again: the registry values that the product's installation
	/// leaves, the installation folder and the update feed that the service's stand-in reads.
	/// </summary>
	public sealed class Fixture : IDisposable
	{
		public const string Product = "{7E57C0DE-0000-4000-8000-000000000001}";
		public const string OneClickUpdate = @"Software\Ralvelia\AppScan\OneClickUpdate";
		public static readonly string ResultFile = Path.GetTempPath() + "AppScanUpdateResult.txt";
		public readonly string Root = Path.Combine(Path.GetTempPath(), "AppScanUpdates.Tests." + Guid.NewGuid().ToString("N"));
		private readonly List<Action> undo = new List<Action>();

		public Fixture()
		{
			Directory.CreateDirectory(Path.Combine(Feed, Product));
			Directory.CreateDirectory(Path.Combine(Root, "Logs"));
			Set(Registry.LocalMachine, @"Software\Ralvelia\AppScan", "ProductGUID", Product);
			Set(Registry.LocalMachine, @"Software\Ralvelia\AppScan", "AppScanDir", Root + "/");
			Set(Registry.CurrentUser, OneClickUpdate, "CloseUpdate", 0);
			Set(Registry.CurrentUser, OneClickUpdate, "AutoInstallSecurityUpdate", 0);
			Environment.SetEnvironmentVariable("DW_UPDATE_FEED", Feed);
			File.Delete(ResultFile);
		}

		public string Feed
		{
			get { return Path.Combine(Root, "feed"); }
		}

		// one update of the feed, its installer a shell script
		public string AddUpdate(string subject, string script)
		{
			string file = Path.Combine(Feed, Product, subject + ".sh");
			File.WriteAllText(file, script + "\n");
			return file;
		}

		// an installer that leaves the security installer's result file and exits 0
		public static string Result(string content)
		{
			return "printf '" + content + "' > \"${TMPDIR:-/tmp}/AppScanUpdateResult.txt\"";
		}

		public void Set(RegistryKey root, string path, string name, object value)
		{
			bool existed;
			using (RegistryKey key = root.OpenSubKey(path))
			{
				existed = key != null;
			}
			using (RegistryKey key = root.CreateSubKey(path))
			{
				object old = key.GetValue(name);
				key.SetValue(name, value);
				undo.Add(delegate
				{
					if (!existed)
					{
						root.DeleteSubKeyTree(path, false);
						return;
					}
					using (RegistryKey k = root.CreateSubKey(path))
					{
						if (old == null) k.DeleteValue(name, false); else k.SetValue(name, old);
					}
				});
			}
		}

		public void Dispose()
		{
			foreach (Form form in OpenForms<Form>(f => true))
			{
				form.Close();
			}
			// what the closed windows still have queued is handled here, not by a later test
			DateTime drained = DateTime.Now.AddMilliseconds(300);
			Until(() => DateTime.Now > drained);
			undo.Reverse();
			undo.ForEach(a => a());
			Environment.SetEnvironmentVariable("DW_UPDATE_FEED", null);
			File.Delete(ResultFile);
			Directory.Delete(Root, true);
		}

		#region driving the dialog
		// what went wrong in a window procedure while a test ran
		public static Exception WindowError;

		static Fixture()
		{
			// Mono reports here what goes wrong in a window procedure, and with no handler it ends
			// every message loop; the error is kept, and Run fails the test with it.
			Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { WindowError = e.Exception; };
		}

		// runs a test with a new fixture on a thread of its own, whose windows and message loop
		// end with it
		public static void Run(Action<Fixture> test)
		{
			Exception error = null;
			WindowError = null;
			Thread thread = new Thread(delegate()
			{
				try
				{
					using (Fixture fixture = new Fixture())
					{
						test(fixture);
					}
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			thread.Start();
			Assert.True(thread.Join(90000), "the test hung");
			error = error ?? WindowError;
			if (error != null)
			{
				ExceptionDispatchInfo.Capture(error).Throw();
			}
		}

		public static AppScanUpdates Open(params string[] args)
		{
			AppScanUpdates dialog = args.Length > 0 ? new AppScanUpdates(args[0]) : new AppScanUpdates();
			dialog.Show();
			return dialog;
		}

		public static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		public static string Text(string key)
		{
			return Strings.Instance.GetString(key);
		}

		// pumps the message loop until done holds
		public static void Until(Func<bool> done, int seconds = 30)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		// pumps until the status shows the text of key
		public static void Status(Form dialog, string key)
		{
			Label status = Find<Label>(dialog, "labelstatus");
			Until(() => status.Text == Text(key));
		}

		// answers the message box that the program shows and returns its message (from a timer,
		// which also ticks in the box's own loop when the box is shown on this thread)
		public static string Answer(DialogResult result)
		{
			string message = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Form box = OpenForms<Form>(f => f.GetType().Name == "MessageBoxForm").FirstOrDefault();
				if (box != null)
				{
					timer.Stop();
					message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
					box.Invoke(new MethodInvoker(() => box.DialogResult = result));
				}
			};
			timer.Start();
			Until(() => message != null);
			timer.Dispose();
			return message;
		}

		// runs show, which opens a Log window, and returns the text that the window displays
		public static string LogText(Action show)
		{
			string text = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Log log = OpenForms<Log>(f => true).FirstOrDefault();
				if (log != null && Shown(log))
				{
					text = Find<TextBox>(log, "textBoxLog").Text;
					timer.Stop();
					log.Close();
				}
			};
			timer.Start();
			show();
			Until(() => text != null);
			timer.Dispose();
			return text;
		}

		// the forms of this kind that are open and shown (a closed form stays listed while its
		// thread pumps no more)
		public static List<T> OpenForms<T>(Func<T, bool> match) where T : Form
		{
			return Application.OpenForms.OfType<T>().Where(f => !f.IsDisposed && f.Visible && match(f)).ToList();
		}

		// whether the Log window has read its file (on a thread of its own, started once it is shown)
		public static bool Shown(Log log)
		{
			Thread reader = (Thread)typeof(Log).GetField("logThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
			return reader != null && !reader.IsAlive;
		}

		public static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}
		#endregion
	}
}
