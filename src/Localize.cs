using System;
using System.Globalization;
using System.Threading;

namespace Ralvelia.Utilities
{
	/// <summary>
	/// Localize Summary
	/// Sets the user interface culture that the product's installation names in the registry
	/// </summary>
	public class Localize
	{
		private static object localizeInstanceLock = new object();
		private static Localize localizeInstance;

		// singleton pattern (thread-safe)
		public static Localize Instance
		{
			get
			{
				lock(localizeInstanceLock)
				{
					if (localizeInstance == null)
					{
						localizeInstance = new Localize();
					}
					return localizeInstance;
				}
			}
		}

		// Makes the culture named by HKLM Software\Ralvelia\AppScan, value Culture (such as
		// "de-DE"), the current thread's UI culture. A missing key or value, or a name that is no
		// culture, throws.
		public void Initialize()
		{
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Ralvelia\AppScan", false))
			{
				if (key == null)
				{
					throw new InvalidOperationException(@"HKLM\Software\Ralvelia\AppScan is missing");
				}
				Thread.CurrentThread.CurrentUICulture = new CultureInfo((string)key.GetValue("Culture"));
			}
		}
	}
}
