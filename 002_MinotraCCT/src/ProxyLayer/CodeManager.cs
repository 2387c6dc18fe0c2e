using Minotra.CCT.WCF;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using WCFCode = Minotra.CCT.WCF.CCTCode;

namespace Minotra.CCT.ProxyLayer
{

	/// <summary>
	/// This class manages the set of contact center codes for while any session for this server is active.
	/// The key is the server endpoint address.
	/// </summary>
	/// <remarks>
	/// Instances of this class will only be created on the GUI thread.
	/// </remarks>
	internal class CodeManager : ProxyObject
    {
		/// <summary>
		/// Maximum number of code IDs that can be requested in one server message.
		/// </summary>
		private const int MaxCodesPerMessage = 1000;

		#region Private members

		/// <summary>
		/// Signalled once, when background population ends; lookups block on it until then.
		/// </summary>
		ManualResetEvent _cachePopulatedEvent = new ManualResetEvent(false);
		Boolean _cachePopulated;

		//These lists are arrays that are indexed by the CCTCodeType class constant, so the size must be one greater than the current
		//highest constant value. In addition, each of these dictionaries must be in a lock until the we are sure that the 
		//local cache has been populated, to ensure consistency.
		Dictionary<String, ContactCenterCode>[] _codeCacheByType = new Dictionary<String, ContactCenterCode>[CCTCodeType.NumCodeTypes];

		/// <summary>
		/// Keyed by number across every type, so a number reused by two types keeps only the code
		/// written last.
		/// </summary>
		Dictionary<String, ContactCenterCode> _codeCacheByNumber = new Dictionary<String, ContactCenterCode>();
		
		#endregion

		#region ctor and static methods

		/// <summary>
		/// Returns one shared manager per active server and counts each calling session; each call
		/// must be matched by ReleaseCodeManager.
		/// </summary>
		public static CodeManager GetCodeManager(SessionProxy session)
		{
			CodeManager codeManager = null;

			lock (g_managers)
			{
				String activeServer = session.ActiveServer;

				if (!g_managers.TryGetValue(activeServer, out codeManager))
				{
					codeManager = new CodeManager(session);
					// Keyed by codeManager.Server, the resource name built from
					// session.ActiveServer, so it matches the key used in the lookup.
					g_managers.Add(codeManager.Server, codeManager);
				}
				else
				{
					// A new manager registers its first session in the constructor, so only
					// existing managers add the session here.
					codeManager.m_sessionList.Add(session);
				}
			}

			return codeManager;
		}

		public static void ReleaseCodeManager(SessionProxy session, CodeManager codeManager)
		{
			Boolean disposeCodemanager = false;

			lock (g_managers)
			{
				codeManager.m_sessionList.Remove(session);

				// The manager is disposed only when its last session has released it; disposal
				// happens outside the lock.
				if (codeManager.m_sessionList.Count == 0)
				{
					disposeCodemanager = true;
					g_managers.Remove(codeManager.Server);
				}
			}

			if(disposeCodemanager)
			{
				codeManager.Dispose();
			}
		}

		readonly List<SessionProxy> m_sessionList = new List<SessionProxy>();

		private CodeManager(SessionProxy session)
			: base(null,
			       new CCTResourceDescription(Guid.Empty, session.ActiveServer, "CodeManager", ""))
		{
			LogInfo("CodeManager created.");

			// g_managers is the lock guarding m_sessionList, and lock reentrancy lets this run
			// while GetCodeManager still holds it.
			lock (g_managers)
			{
				m_sessionList.Add(session);
			}

			for (int i = 0; i < _codeCacheByType.Length; i++)
			{
				// Each per-type dictionary is created before any population call or server code
				// change, because AddCodes, RemoveCodes and RequestCodes index these slots directly.
				_codeCacheByType[i] = new Dictionary<String, ContactCenterCode>();
			}

			// Population starts on a pool thread so the constructor does not wait for the server;
			// readers wait on _cachePopulatedEvent instead.
			ThreadPool.QueueUserWorkItem(PopulateLocalCache);
		}

		#endregion

		#region Properties
		private String Server
		{
			get { return Name; }
		}

		[ExcludeFromCodeCoverage] // For code coverage purposes.
		internal override SessionProxy Session
		{
			get
			{
				try
				{
					lock (g_managers)
					{
						if (m_sessionList.Count > 0)
						{
							// Uses the first registered session that is still present;
							// PopulateCodeTypes starts with it and moves on to the next one after a
							// failure.
							return m_sessionList[0];
						}
					}
				}
				catch
				{
				}

				return null;
			}
			// The setter does nothing; the session always comes from m_sessionList.
			set { }
		}
		#endregion

		#region Cache access methods

		/// <summary>
		/// If the local cache hasn't yet been populated, block until it has. Return immediately
		/// if the cache is already populated.
		/// </summary>
		private void WaitForCacheToBePopulated()
		{
			// Once the cache is flagged populated the event is skipped, because PopulateLocalCache
			// disposes and clears it about a second after setting it.
			if (!_cachePopulated)
			{
				try
				{
					// Exceptions from waiting on a disposed or null event are swallowed, and the
					// caller goes on to read the cache.
					_cachePopulatedEvent.WaitOne();
				}
				catch
				{
				}
			}
		}

		public List<ContactCenterCode> GetNotReadyReasonCodes(SessionProxy session)
		{
			WaitForCacheToBePopulated();

			List<ContactCenterCode> codeList = new List<ContactCenterCode>();

			//If enabled, fetch the system "not ready" reason codes
			if(session.ContactCenterCodesEnabled == ContactCenterCodesEnabledLevel.All)
			{
				GetCodesFromLocalCache(CCTCodeType.NotReadyReasonSystem, codeList);
			}

			//No permissions check required to fetch the normal "not ready" reason codes
			GetCodesFromLocalCache(CCTCodeType.NotReadyReasonCustom, codeList);

			//No permissions check required to fetch the "not ready" and "after call work" combined activity codes
			GetCodesFromLocalCache(CCTCodeType.ALLCustom, codeList);

			return codeList;
		}

		public List<ContactCenterCode> GetAfterCallWorkCodes(SessionProxy session)
		{
			WaitForCacheToBePopulated();

			List<ContactCenterCode> codeList = new List<ContactCenterCode>();
			
			if(session.ContactCenterCodesEnabled == ContactCenterCodesEnabledLevel.All)
			{
				//Get the before contract agent state change system after call work reason codes
				//from the local cache
				GetCodesFromLocalCache(CCTCodeType.AfterCallWorkSystem, codeList);
			}

			//Get the after contract agent state change after call work reason codes
			//from the local cache
			GetCodesFromLocalCache(CCTCodeType.AfterCallWorkCustom, codeList);

			return codeList;
		}

		/// <summary>
		/// Gets the activity codes from the local cache and returns the list
		/// of activity codes deferred from the local cache.
		/// </summary>
		/// <param name="session"></param>
		/// <returns>The list of activity codes deferred from the local cache.</returns>
		public List<ContactCenterCode> GetActivityCodes(SessionProxy session, List<String> codeNumbers)
		{
			WaitForCacheToBePopulated();

			List<ContactCenterCode> codeList = new List<ContactCenterCode>();
			// Numbers missing from the cache are collected and fetched from the server after the
			// lock is released, so the lock is never held across a server call.
			List<String> unknownCodes = new List<String>();

			//We catch any new codes that are missing from our local cache. It is quite unlikely but
			//possible that someone created a new code just after we populated the cache, which would
			//result in a code cache miss here.
			lock (this)
			{
				foreach (String codeNumber in codeNumbers)
				{
					ContactCenterCode theCode = null;
					if (!_codeCacheByNumber.TryGetValue(codeNumber, out theCode))
					{
						unknownCodes.Add(codeNumber);
					}
					else
					{
						// A system-defined code is returned only at the All level; user codes are
						// always returned.
						if (!theCode.IsSystemDefined || session.ContactCenterCodesEnabled == ContactCenterCodesEnabledLevel.All)
						{
							codeList.Add(theCode);	
						}
					}
				}
			}

			if (unknownCodes.Count > 0)
			{
				// RequestCodes empties unknownCodes, and it applies the same system-code filter.
				List<ContactCenterCode> fetchedCodes = RequestCodes(session, unknownCodes, true);
				codeList.AddRange(fetchedCodes);
			}

			//No permissions check required to fetch the "not ready" and "after call work" combined activity codes
			//Get the system agent state change activity codes from the local cache
			GetCodesFromLocalCache(CCTCodeType.ALLCustom, codeList);

			if (session.ContactCenterCodesEnabled == ContactCenterCodesEnabledLevel.All)
			{
				//Get the after contract agent state change activity codes from the local cache
				GetCodesFromLocalCache(CCTCodeType.ActivitySystem, codeList);
			}

			return codeList;
		}
		#endregion

		#region Cache modification methods

		/// <summary>
		/// Requests the list of code numbers specified in the arguments.
		/// Break them up if there are too many for one message.
		/// Add the returned codes to the cache.
		/// </summary>
		/// <param name="session">The session using this code manager.</param>
		/// <param name="codeNumbers">The list of codes to be requested in the message to the server.</param>
		/// <returns>The list of activity codes for the given codes.</returns>
		/// <since cref="NCCT80"/>
		List<ContactCenterCode> RequestCodes(SessionProxy session, List<String> codeNumbers, Boolean filterCodes)
		{
			List<ContactCenterCode> codesFetched = new List<ContactCenterCode>();

			// Consumes codeNumbers in place; the caller's list is empty on return. For example,
			// 2500 numbers go out as requests of 1000, 1000 and 500.
			while (codeNumbers.Count > 0)
			{
				List<String> subList = codeNumbers.GetRange(0, codeNumbers.Count <= MaxCodesPerMessage ? codeNumbers.Count : MaxCodesPerMessage);
				codeNumbers.RemoveRange(0, subList.Count);

				List<WCFCode> codes = session.GetCodesByNumber(subList);

				lock (this)
				{
					foreach (WCFCode code in codes)
					{
						ContactCenterCode codeObj = new ContactCenterCode(code);
						// Add and overwrite both go through the indexer, so a code fetched again
						// replaces the cached instance.
						_codeCacheByType[codeObj.ContactCenterCodeType][codeObj.Number] = codeObj;
						_codeCacheByNumber[codeObj.Number] = codeObj;

						//If this was a request only for specific activity codes, then the returned
						//codes will already be in the proper order.
						if (filterCodes)
						{
							if (!codeObj.IsSystemDefined || session.ContactCenterCodesEnabled == ContactCenterCodesEnabledLevel.All)
							{
								codesFetched.Add(codeObj);
							}
						}
						else
						{
							codesFetched.Add(codeObj);
						}
					}
				}
			}
			return codesFetched;
		}

		/// <summary>
		/// Attempts to request the given code, add it to the cache, and return it.
		/// </summary>
		/// <param name="session">The session on which to make the request.</param>
		/// <param name="number">The number of the code to request.</param>
		/// <returns>The requested code or <see langword="null" /> if it could not be fetched.</returns>
		/// <since cref="NCCT80"/>
		ContactCenterCode RequestCode(SessionProxy session, String number)
		{
			ContactCenterCode codeToReturn = null;
			
			//Create a list of code IDs to request.
			List<String> request = new List<String>();
			request.Add(number);

			//Request the code.
			List<ContactCenterCode> requestedCodes = RequestCodes(session, request, false);

			// Returns null unless exactly one code came back.
			if (requestedCodes != null && requestedCodes.Count == 1)
			{
				codeToReturn = requestedCodes[0];
			}

			return codeToReturn;
		}

		public void AddCodes(List<WCFCode> codes)
		{
			lock (this)
			{
				foreach (WCFCode code in codes)
				{
					ContactCenterCode codeObj = new ContactCenterCode(code);

					//Add to the cache by number
					_codeCacheByType[codeObj.ContactCenterCodeType][codeObj.Number] = codeObj;

					//Add to the combined cache
					_codeCacheByNumber[codeObj.Number] = codeObj;
				}
			}
		}

		public void RemoveCodes(List<WCFCode> codes)
		{
			lock (this)
			{
				foreach (WCFCode code in codes)
				{
					//Remove from the cache by number
					_codeCacheByType[code.Type].Remove(code.Number);

					//Remove from the combined cache
					_codeCacheByNumber.Remove(code.Number);
				}
			}
		}

		[ExcludeFromCodeCoverage]
		public ContactCenterCode FindCode(SessionProxy session, String number, Boolean requestIfNotFound = false)
		{
			ContactCenterCode result = null;

			if (number != null)
			{
				lock (this)
				{
					// Looks only in the cache, without waiting for population, so a miss during
					// startup goes to the server only when requestIfNotFound is set.
					_codeCacheByNumber.TryGetValue(number, out result);
				}

				if (result == null)
				{
					if (requestIfNotFound)
					{
						result = RequestCode(session, number);
					}
				}
			}

			return result;
		}
		#endregion

		#region Background population task

		/// <summary>
		/// Helper method that queries the passed in code type against each session until the request
		/// is successful. This is when a) a valid response is returned, or b) there are no more
		/// sessions to query against and so the request fails.
		/// </summary>
		/// <param name="codeTypes">The code types to query the server against.</param>
		/// <returns><see langword="true"/> if the request is successful, or <see langword="false"/> otherwise.</returns>
		[ExcludeFromCodeCoverage]
		private Boolean PopulateCodeTypes(List<int> codeTypes)
		{
			Boolean result = false;
			SessionProxy currentSession = Session;

			// Tries sessions one after another until one call succeeds or no session is left; if
			// no session exists at the start, it returns false immediately.
			while (!result && currentSession != null)
			{
				try
				{
					AddCodes(currentSession.GetCodesByType(codeTypes));
					result = true;
				}
				catch (Exception e)
				{
					// The session after the one that failed, or the first one if that has left.
					lock (g_managers)
					{
						int next = m_sessionList.IndexOf(currentSession) + 1;
						currentSession = next < m_sessionList.Count ? m_sessionList[next] : null;
					}

					if (currentSession == null)
					{
						LogException(
							"Session disconnected or disposed while populating the code cache.",
							e);
					}
					else
					{
						LogException(
							"Session disconnected or disposed while populating the code cache; retrying on another session...",
							e);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Initializes and populates the local cache on a separate thread to allow synchronous operations to be asynchronously completed.
		/// </summary>
		[ExcludeFromCodeCoverage]
		private void PopulateLocalCache(Object state)
		{
			LogInfo("Populating local Contact Center Codes cache...");

			// We populate the codes by requesting each type individually.
			Boolean successful = PopulateCodeTypes(CCTCodeType.SystemTypes);

			// Each later group is requested only if every group before it succeeded; the first
			// failure skips the rest.
			if (successful)
			{
                List<int> types = new List<int>();
                types.Add(CCTCodeType.NotReadyReasonCustom);
				successful = PopulateCodeTypes(types);
			}

			if (successful)
			{
                List<int> types = new List<int>();
                types.Add(CCTCodeType.AfterCallWorkCustom);
				successful = PopulateCodeTypes(types);
			}

			if (successful)
			{
                List<int> types = new List<int>();
                types.Add(CCTCodeType.ALLCustom);
                successful = PopulateCodeTypes(types);
			}

            try
            {
                // Set before the event is signalled, so waiters that wake up see the final result.
                // A value of false lets later callers block on the cleared event, where the
                // exception is swallowed.
                _cachePopulated = successful;
                _cachePopulatedEvent.Set();
                // The one-second delay gives threads already inside WaitOne time to return before
                // the event is disposed.
                System.Threading.Thread.Sleep(1000);
                _cachePopulatedEvent.Dispose();
                _cachePopulatedEvent = null;
            }
            catch (Exception e)
            {
                LogException("Attempting to set the \"cache populated\" event.", e);
            }

            LogInfo("Done populating local Contact Center Codes cache; Success={0}", successful);
		}
		#endregion

		void GetCodesFromLocalCache(int type, List<ContactCenterCode> codeList)
		{
			lock (this)
			{
				// Throws if the cache has not been initialised for this type, or if the type is 7
				// or higher.
				foreach (ContactCenterCode cacheCode in _codeCacheByType[type].Values)
				{
					codeList.Add(cacheCode);
				}
			}
		}

		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				if (_cachePopulatedEvent != null)
				{
					// A population thread that is still running may then hit a closed event;
					// PopulateLocalCache catches that exception.
					_cachePopulatedEvent.Close();
					_cachePopulatedEvent = null;
				}
			}

			LogInfo("CodeManager disposed.");

			base.Dispose( disposing );
		}

		/// <summary>
		/// Maps a server name to its shared manager; this dictionary is also the lock for every
		/// manager's session list.
		/// </summary>
		private static Dictionary<string, CodeManager> g_managers = new Dictionary<string, CodeManager>();
	}
}
