// Stand-in for one update of the update service (DWUpdateServiceLib is a COM library on Windows).
// Download copies the feed's file into a download folder under the temp folder; Execute runs the
// downloaded file as the installer with /bin/sh and reports its exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DWUpdateServiceLib
{
	public enum ErrorType
	{
		Local
	}

	public class Update
	{
		private string source;
		private string downloaded;
		private string errorDescription = String.Empty;
		private volatile bool downloadInProgress;
		private volatile bool cancel;

		public event Action OnDownloadBegin;
		public event Action<int> OnDownloadComplete;
		public event Action<int, int, string, string> OnProgressChanged;
		public event Action OnUpdateBegin;
		public event Action<int> OnUpdateComplete;

		internal Update(string source)
		{
			this.source = source;
			this.DownloadSize = (int)new FileInfo(source).Length;
		}

		public string Subject
		{
			get { return Path.GetFileNameWithoutExtension(source); }
		}

		public int DownloadSize { get; private set; }

		public bool DownloadInProgress
		{
			get { return downloadInProgress; }
		}

		// The stand-in always downloads on the caller's thread, whatever synchronous says.
		public void Download(bool synchronous)
		{
			int resultCode = 0;
			cancel = false;
			downloadInProgress = true;
			if (OnDownloadBegin != null)
			{
				OnDownloadBegin();
			}
			try
			{
				string folder = Path.Combine(Path.GetTempPath(), "DWUpdates");
				Directory.CreateDirectory(folder);
				downloaded = Path.Combine(folder, Path.GetFileName(source));
				byte[] data = File.ReadAllBytes(source);
				DateTime start = DateTime.Now;
				using (FileStream fs = File.Create(downloaded))
				{
					for (int step = 1; step <= 10 && !cancel; step++)
					{
						Thread.Sleep(150);
						if (cancel)
						{
							break;
						}
						int bytes = data.Length * step / 10;
						fs.Write(data, (int)fs.Position, bytes - (int)fs.Position);
						double rate = bytes / (DateTime.Now - start).TotalSeconds;
						if (OnProgressChanged != null)
						{
							OnProgressChanged(bytes, step * 10, String.Format("{0:0} bytes/s", rate),
								String.Format("{0:0} s", (data.Length - bytes) / rate));
						}
					}
				}
				if (cancel)
				{
					File.Delete(downloaded);
				}
			}
			catch (Exception e)
			{
				resultCode = 1;
				errorDescription = e.Message;
			}
			downloadInProgress = false;
			if (!cancel && OnDownloadComplete != null)
			{
				OnDownloadComplete(resultCode);
			}
		}

		public void CancelUpdate()
		{
			if (downloadInProgress)
			{
				cancel = true;
			}
		}

		public void Execute()
		{
			int resultCode;
			if (OnUpdateBegin != null)
			{
				OnUpdateBegin();
			}
			try
			{
				ProcessStartInfo info = new ProcessStartInfo("/bin/sh", "\"" + downloaded + "\"");
				info.UseShellExecute = false;
				using (Process installer = Process.Start(info))
				{
					installer.WaitForExit();
					resultCode = installer.ExitCode;
				}
				if (resultCode != 0)
				{
					errorDescription = String.Format("The installer {0} ended with code {1}.", Path.GetFileName(downloaded), resultCode);
				}
			}
			catch (Exception e)
			{
				resultCode = 1;
				errorDescription = e.Message;
			}
			if (OnUpdateComplete != null)
			{
				OnUpdateComplete(resultCode);
			}
		}

		public string GetErrorDescription(ErrorType type)
		{
			return errorDescription;
		}
	}
}
