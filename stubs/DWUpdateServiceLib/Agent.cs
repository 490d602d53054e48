// Stand-in for the update service's agent (DWUpdateServiceLib is a COM library on Windows).
// It serves the updates of a local feed: the folder that DW_UPDATE_FEED names, with a subfolder
// for each product code that holds one file an update.
using System;
using System.IO;

namespace DWUpdateServiceLib
{
	public interface Agent
	{
		bool CanConnect();
		bool IsConnectedEx(string productCode);
		bool HasMessages(string productCode);
		Updates EnumUpdates(string productCode);
	}

	public class AgentClass : Agent
	{
		private static string Feed
		{
			get { return Environment.GetEnvironmentVariable("DW_UPDATE_FEED"); }
		}

		public bool CanConnect()
		{
			return !String.IsNullOrEmpty(Feed) && Directory.Exists(Feed);
		}

		public bool IsConnectedEx(string productCode)
		{
			return CanConnect() && productCode.Length > 0 && Directory.Exists(Path.Combine(Feed, productCode));
		}

		public bool HasMessages(string productCode)
		{
			return IsConnectedEx(productCode) && Directory.GetFiles(Path.Combine(Feed, productCode)).Length > 0;
		}

		public Updates EnumUpdates(string productCode)
		{
			string[] files = Directory.GetFiles(Path.Combine(Feed, productCode));
			Array.Sort(files, StringComparer.Ordinal);
			Updates updates = new Updates();
			foreach (string file in files)
			{
				updates.Add(new Update(file));
			}
			return updates;
		}
	}
}
