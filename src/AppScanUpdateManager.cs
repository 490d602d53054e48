/*
 * Wraps an update agent for one product code: it lists the available updates, sorts them by
 * subject prefix, and downloads or executes one selected update on a background thread. The
 * constructor only stores the product code, so Reset must run first. Until then the agent is null,
 * and the queries return false, 0 or an empty string. The expected order is Reset,
 * CheckConnection, GetEnumUpdates, an index property, InitializeUpdateForInstall, then
 * DownloadUpdate or ExecuteUpdate. Callers hear about progress and results only through the five
 * public events, which the private invokers forward from the selected update.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using DWUpdateServiceLib;

namespace AppScanUpdates
{
	/// <summary>
	/// AppScanUpdateManager Summary
	/// </summary>
	public class AppScanUpdateManager
	{
		public delegate bool CheckDelegate();
		public delegate void OnBeginEventHandler();
		public delegate void OnCompleteEventHandler(int returnCode);
		public delegate void OnProgressChangedEventHandler(int bytes, int percent, string transferRate, string timeRemaining);
		public delegate bool GetUpdatesDelegate();


		public AppScanUpdateManager(string productCode)
		{
			this.productCode = productCode;
		}

		// resets the updateManager object, effectively attempting to "reconnect" to the agent
		public void Reset()
		{
			// Clearing the old reference first means that if AgentClass construction throws, the
			// field stays null, so later calls report no connection instead of using the old
			// agent.
			updatesAgent = null;
			this.updatesAgent = new AgentClass();
		}


		// Checks if the agent can communicate with the service
		#region CheckConnection()
		public bool CheckConnection()
		{
			if (updatesAgent != null)
			{
				// CanConnect is checked before IsConnectedEx, so an unreachable service gives
				// false rather than a per-product query.
				if (updatesAgent.CanConnect()) 
				{
					return updatesAgent.IsConnectedEx(productCode);
				}
			}
			return false;
		}
		#endregion

		// Checks for new messages
		#region CheckForMessages()
		public bool CheckForMessages()
		{
			if (updatesAgent != null)
			{
				if (updatesAgent.CanConnect()) 
				{
					return updatesAgent.HasMessages(productCode);
				}
			}
			return false;
		}

		#endregion


		#region GetEnumUpdates()
		public bool GetEnumUpdates()
		{
			if (updatesAgent != null)
			{
				if (updatesAgent.CanConnect()) 
				{
					// The fetched list replaces any earlier one and is what UpdatesCount, the
					// index properties and InitializeUpdateForInstall read. True means only that
					// the list was requested, not that it holds any update.
					updates = updatesAgent.EnumUpdates(productCode);
					return true;
				}
			}
			return false;
			
		}
		#endregion
		
		// the number of updates
		#region UpdateCount
		public int UpdatesCount
		{
			get
			{
				if (updates != null)
				{
					return updates.Count;
				}
				return 0;
			}
		}
		#endregion


		#region MajorUpdateIndex
		private bool IsMajorUpdate(Update u)
		{
			if (u != null)
			{
				// Subject is lowercased because the prefix constants are lowercase: "AppScan Major
				// Update 3" becomes "appscan major update 3" and matches MajorUpdate. The three
				// prefixes differ right after "appscan ", so a subject matches at most one of
				// them.
				return u.Subject.ToLower().StartsWith(MajorUpdate);
			}
			return false;
		}
		public int MajorUpdateIndex
		{
			get
			{
				// Gives the 1-based position of the first major update, or 0 when there is no list
				// or no match. For [security, major, major] the result is 2.
				int index = 0;
				if (updates == null)
				{
					return 0;
				}
				foreach (Update u in updates)
				{
					index++;
					if (IsMajorUpdate(u))
					{
						return index;
					}
				}
				return 0;
			}
		}
		#endregion

		#region ProductUpdateIndex
		private bool IsProductUpdate(Update u)
		{
			if (u != null)
			{
				return u.Subject.ToLower().StartsWith(ProductUpdate);
			}
			return false;
		}
		public int ProductUpdateIndex
		{
			get
			{
				// Same 1-based scan for product subjects: [security, product] gives 2.
				int index = 0;
				if (updates == null) 
				{
					return 0;
				}
				foreach (Update u in updates)
				{
					index++;
					if (IsProductUpdate(u))
					{
						return index;
					}
				}
				return 0;
			}
		}
		#endregion
		
		#region SecurityUpdateIndex
		private bool IsSecurityUpdate(Update u)
		{
			if (u != null)
			{
				return u.Subject.ToLower().StartsWith(SecurityUpdate);
			}
			return false;
		}
		public int SecurityUpdateIndex
		{
			get
			{
				// Same scan for security subjects: [security, product] gives 1.
				int index = 0;
				if (updates == null)
				{
					return 0;
				}
				foreach (Update u in updates)
				{
					index++;
					if (IsSecurityUpdate(u))
					{
						return index;
					}
				}
				return 0;
			}
		}
		#endregion


		#region InitializedType
		/// <summary>
		/// Holds the kind chosen by the last InitializeUpdateForInstall; before that call it is the
		/// enum's default value.
		/// </summary>
		public UpdateType InitializedType
		{
			get
			{
				return updateType;
			}
		}
		#endregion

		#region InitializeUpdateForInstall()
		/// <summary>
		/// Selects the index-th update of the fetched list (1-based, as the index properties give
		/// it), sets its kind by the same subject rules and joins its events to the invokers below.
		/// </summary>
		public void InitializeUpdateForInstall(int index)
		{
			// For example, a subject "AppScan Product Update 2" fails the major test and passes
			// the product test, so the type becomes ProductUpdate. A subject with none of the
			// prefixes gets None.
			update = updates[index];
			if (IsMajorUpdate(update))
			{
				updateType = UpdateType.MajorUpdate;
			}
			else if (IsProductUpdate(update))
			{
				updateType = UpdateType.ProductUpdate;
			}
			else if (IsSecurityUpdate(update))
			{
				updateType = UpdateType.SecurityUpdate;
			}
			else
			{
				updateType = UpdateType.None;
			}
			// Subscribing the invokers here is how this update's download and install
			// notifications reach this class's own subscribers.
			update.OnDownloadBegin		+= new Action(update_OnDownloadBegin);
			update.OnDownloadComplete	+= new Action<int>(update_OnDownloadComplete);
			update.OnProgressChanged	+= new Action<int, int, string, string>(update_OnProgressChanged);
			update.OnUpdateBegin		+= new Action(update_OnUpdateBegin);
			update.OnUpdateComplete		+= new Action<int>(update_OnUpdateComplete);
		}
		#endregion

		#region DownloadUpdate()
		public void DownloadUpdate()
		{ 
			// The download runs on a new thread, so this returns at once. If no update has been
			// selected, the thread ends without doing anything.
			Thread t = new Thread(new ThreadStart(this.Download));
			t.Start();
		}

		private void Download()
		{
			if (update != null)
			{
				update.Download(true);
			}
		}
		#endregion
		
		#region ExecuteUpdate()
		public void ExecuteUpdate()
		{
			// Execution also gets its own thread and does nothing when no update is selected or
			// the agent cannot connect. Nothing is returned to the caller either way.
			Thread t = new Thread(new ThreadStart(this.Execute));
			t.Start();
		}

		private void Execute()
		{
			if (update != null)
			{
				if (updatesAgent != null)
				{
					if (updatesAgent.CanConnect()) 
					{
						update.Execute();
					}
				}
			}
		}
		#endregion

		#region DownloadInProgress
		public bool DownloadInProgress
		{
			get
			{
				if (update != null)
				{
					if (updatesAgent != null)
					{
						if (updatesAgent.CanConnect()) 
						{
							// Returns false rather than failing when nothing is selected or the
							// agent is unreachable; CancelUpdate relies on this to skip the cancel
							// call.
							return update.DownloadInProgress;
						}
					}
				}
				return false;
			}
		}

		#endregion

		#region CancelUpdate()
		public void CancelUpdate()
		{
			if (DownloadInProgress)
			{
				update.CancelUpdate();
			}
		}

		#endregion


		#region ErrorDescription
		public string ErrorDescription
		{
			get
			{
				if (update != null )
				{
					if (updatesAgent != null)
					{
						if (updatesAgent.CanConnect()) 
						{
							return update.GetErrorDescription( ErrorType.Local );
						}
					}
				}
				return string.Empty;
			}
		}
		#endregion

		#region UpdateName (used for error reporting)
		public string UpdateName
		{
			get
			{
				if (update != null)
				{
					if (updatesAgent != null)
					{
						if (updatesAgent.CanConnect()) 
						{
							return update.Subject;
						}
					}
				}
				return string.Empty;
			}
		}
		#endregion

		#region UpdateDownloadSize
		public int UpdateDownloadSize
		{
			get
			{
				if (update != null)
				{
					if (updatesAgent != null)
					{
						if (updatesAgent.CanConnect()) 
						{
							return update.DownloadSize;
						}
					}
				}
				return 0;
			}
		}
		#endregion


		#region Events

		public event OnBeginEventHandler OnUpdateBegin
		{
			// Synchronized accessors lock on this instance, so subscriptions made from different
			// threads do not overwrite each other's combined delegate.
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				this._OnUpdateBegin += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				this._OnUpdateBegin -= value;
			}
		}
		public event OnCompleteEventHandler OnUpdateComplete
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				this._OnUpdateComplete += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				this._OnUpdateComplete -= value;
			}
		}
		public event OnBeginEventHandler OnDownloadBegin
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				this._OnDownloadBegin += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				this._OnDownloadBegin -= value;
			}
		}
		public event OnCompleteEventHandler OnDownloadComplete
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				this._OnDownloadComplete += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				this._OnDownloadComplete -= value;
			}
		}
		public event OnProgressChangedEventHandler OnProgressChanged
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				this._OnProgressChanged += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				this._OnProgressChanged -= value;
			}
		}


		#region event invokers

		private void update_OnUpdateBegin()
		{
			// Each invoker passes the selected update's event on to this class's subscribers, and
			// does nothing when there are none.
			if (this._OnUpdateBegin != null)
			{
				_OnUpdateBegin();
			}
		}

		private void update_OnUpdateComplete(int returnCode)
		{
			if (_OnUpdateComplete != null)
			{
				_OnUpdateComplete(returnCode);
			}
		}

		private void update_OnProgressChanged(int bytes, int percent, string transferRate, string timeRemaining)
		{
			if (_OnProgressChanged != null)
			{
				_OnProgressChanged(bytes, percent, transferRate, timeRemaining);
			}
		}


		private void update_OnDownloadBegin()
		{
			if (this._OnDownloadBegin != null)
			{
				_OnDownloadBegin();
			}
		}

		private void update_OnDownloadComplete(int resultCode)
		{
			if (_OnDownloadComplete != null)
			{
				_OnDownloadComplete(resultCode);
			}
		}
		#endregion
		#endregion





		#region private members
		/// <summary>
		/// Kept lowercase because IsMajorUpdate, IsProductUpdate and IsSecurityUpdate compare them
		/// with the lowercased subject.
		/// </summary>
		private const string SecurityUpdate = "appscan update";
		private const string ProductUpdate = "appscan product update";
		private const string MajorUpdate = "appscan major update";
		// the agent
		private Agent updatesAgent;
		// the product
		private string productCode;
		// the collection of updates
		private Updates updates;
		// the selected update
		private Update update;
		
		// what kind of update did the user select
		private UpdateType updateType;
		
		// event handlers
		private OnBeginEventHandler _OnUpdateBegin;
		private OnCompleteEventHandler _OnUpdateComplete;
		private OnBeginEventHandler _OnDownloadBegin;
		private OnCompleteEventHandler _OnDownloadComplete;
		private OnProgressChangedEventHandler _OnProgressChanged;

		#endregion

	}
}
