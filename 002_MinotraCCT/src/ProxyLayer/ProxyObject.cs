using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using WCFInterface = Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	internal abstract class ProxyObject : IDisposable
	{
		private WCFInterface.CCTResourceDescription _resDesc;
		private Dictionary<String, List<EventHandlerProxy>> _eventHandlers;
		/// <summary>
		/// Protected so subclasses can read it directly; CodeManager leaves it null and overrides
		/// Session instead.
		/// </summary>
		protected SessionProxy _session;

		/// <summary>
		/// 0 means live and 1 means disposed. Interlocked.Exchange lets exactly one of Dispose and
		/// the finalizer run the dispose logic.
		/// </summary>
		private Int32 _disposed;

		#region ctor/dtor

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="session">Handle to the session associated with this object.</param>
		/// <param name="resDesc">Server-side description of the object.</param>
		internal ProxyObject(SessionProxy session, WCFInterface.CCTResourceDescription resDesc)
		{
			_session = session;
			_resDesc = resDesc;

			CreationTrace();
		}

		~ProxyObject()
		{
			// Runs Dispose(false) only if Dispose was never called; on the finalizer thread,
			// subclasses must not touch other managed objects.
			if (Interlocked.Exchange(ref _disposed, 1) == 0)    // Dispose hasn't already been run
			{
				Dispose(false);
			}
		}

		#endregion

		#region Properties

		internal virtual SessionProxy Session
		{
			get { return _session; }
			set { _session = value; }
		}

		internal WCFInterface.CCTResourceDescription Description
		{
			get { return _resDesc; }
		}

		public Guid InternalID
		{
			get { return _resDesc.ID; }
			set { _resDesc.ID = value; }
		} //Note: setter should exist *only* for sessions

		public String Name
		{
			get { return _resDesc.Name; }
		}

		internal String Type
		{
			get { return _resDesc.Type; }
		}

		internal String Specialization
		{
			get { return _resDesc.Specialization; }
		}

		internal String CompleteType
		{
			// Concatenates the specialization in front of the type without a separator; for
			// example "Agent" + "Connection" gives "AgentConnection".
			get { return _resDesc.Specialization + _resDesc.Type; }
		}

		internal String CompleteObjectDesc
		{
			get { return _resDesc.ToString(); }
		}

		/// <summary>
		/// Returns the object description and the unique client identifier for inclusion in log messages.
		/// </summary>
		internal String LogObjectDesc
		{
			get
			{
				// Appends the session trace identifier when there is one, so log lines can be tied
				// to a particular client.
				if (_session != null && _session.TraceIdentifier != null)
				{
					return _resDesc + "/" + _session.TraceIdentifier;
				}
				return _resDesc.ToString();
			}
		}

		#endregion

		#region Event handler management

		private List<EventHandlerProxy> GetEventHandlerList(String eventType, Boolean bCreate)
		{
			// Lock reentrancy lets InsertEventHandler and DeleteEventHandler call this while they
			// already hold the lock.
			lock (this)
			{
				if (_eventHandlers == null)
				{
					// With bCreate false a lookup never allocates anything, so a missing event
					// type returns null.
					if (!bCreate)
					{
						return null;
					}
					_eventHandlers = new Dictionary<String, List<EventHandlerProxy>>();
				}

				if (!_eventHandlers.ContainsKey(eventType))
				{
					if (!bCreate)
					{
						return null;
					}

					_eventHandlers.Add(eventType, new List<EventHandlerProxy>());
				}

				return _eventHandlers[eventType];
			}
		}

		protected Boolean InsertEventHandler(String eventType, Object proxyTarget)
		{
			EventHandlerProxy handler = proxyTarget as EventHandlerProxy;
			if (handler == null)
			{
				throw new ArgumentException(
					"The event handler supplied was not created using the CreateEventHandler or CreateGUIEventHandler method on the CCT Toolkit object.");
			}

			Boolean firstHandler;

			lock (this)
			{
				List<EventHandlerProxy> handlers = GetEventHandlerList(eventType, true);
				handlers.Add(handler);
				// Returns true only for the first handler of an event type, so the caller can
				// subscribe on the server once.
				firstHandler = (handlers.Count == 1);
			}

			return firstHandler;
		}

		protected Boolean DeleteEventHandler(String eventType, Object proxyTarget)
		{
			EventHandlerProxy handler = proxyTarget as EventHandlerProxy;
			if (handler == null)
			{
				throw new ArgumentException(
					"The event handler supplied was not created using the CreateEventHandler or CreateGUIEventHandler method on the CCT Toolkit object.");
			}

			Boolean lastHandler;

			lock (this)
			{
				List<EventHandlerProxy> handlers = GetEventHandlerList(eventType, false);
				if (handlers != null)
				{
					// An unregistered handler is ignored, and the result still reports true if the
					// list is empty.
					handlers.Remove(handler);
					lastHandler = (handlers.Count == 0);
				}
				else
				{
					lastHandler = false;
				}
			}
			return lastHandler;
		}

		protected void DeleteAllEventHandlers()
		{
			Boolean found = false;

			lock (this)
			{
				if (_eventHandlers != null)
				{
					_eventHandlers.Clear();
					found = true;
				}
				_eventHandlers = null;
			}

			if (found)
			{
				Trace("Deleted all registered event handlers.");
			}
		}

		internal virtual List<EventHandlerProxy> GetInstalledEventHandlers(String eventType)
		{
			List<EventHandlerProxy> proxies = null;

			if (eventType != null)
			{
				lock (this)
				{
					if (_eventHandlers != null && _eventHandlers.ContainsKey(eventType))
					{
						// Returns a copy so callers can iterate without holding the lock; null
						// means no handlers are registered.
						proxies = new List<EventHandlerProxy>(_eventHandlers[eventType]);
					}
				}
			}

			return proxies;
		}

		/// <summary>
		/// Returns the count of the number of event handlers set for the specified event.
		/// </summary>
		/// <param name="eventType">Event to count.</param>
		/// <returns>The number of event handlers.</returns>
		internal virtual Int32 GetEventHandlerCount(String eventType)
		{
			lock (this)
			{
				if ((_eventHandlers != null) && _eventHandlers.ContainsKey(eventType))
				{
					return _eventHandlers[eventType].Count;
				}
			}

			return 0;
		}
		#endregion

		#region Misc properties and methods

		/// <summary>
		/// Returns the call ID (i.e. account code) for objects that have one
		/// <list type="Dialog">
		///		<item>For contact objects, returns the call ID.</item>
		///		<item>For connection objects, returns the call ID of the parent contact.</item>
		///		<item>For all other objects, returns null.</item>
		/// </list>
		/// </summary>
		public virtual String ContactID
		{
			get { return null; }
		}

		#endregion

		#region Tracing/logging methods

		/// <summary>
		/// Records informational logging data.
		/// </summary>
		/// <param name="format">Format string (see System.String.Format())</param>
		/// <param name="args">Formatting arguments.</param>
		protected void LogInfo(String format, params Object[] args)
		{
			Toolkit.LogInfo(LogObjectDesc, format, args);
		}

		/// <summary>
		/// Records warning logging data.
		/// </summary>
		/// <param name="format">Format string (see System.String.Format()).</param>
		/// <param name="args">Formatting arguments.</param>
		protected void LogWarning(String format, params Object[] args)
		{
			Toolkit.LogWarning(LogObjectDesc, format, args);
		}

		/// <summary>
		/// Records error logging data.
		/// </summary>
		/// <param name="format">Format string (see System.String.Format()).</param>
		/// <param name="args">Formatting arguments.</param>
		protected void LogError(String format, params Object[] args)
		{
			Toolkit.LogError(LogObjectDesc, format, args);
		}

		/// <summary>
		/// Records exception logging data.
		/// </summary>
		/// <param name="cause">Text describing the exception's cause.</param>
		/// <param name="ex">The exception to log.</param>
		protected void LogException(String cause, Exception ex)
		{
			Toolkit.LogException(LogObjectDesc, cause, ex);
		}

		/// <summary>
		/// Traces the specified debugging message to the tracing framework.
		/// </summary>
		/// <param name="format">Format specifier for the supplied trace message.</param>
		/// <param name="args">Zero or more argument objects which are formatted to create the final trace output.</param>
		protected void Trace(String format, params Object[] args)
		{
			Toolkit.Trace(this, format, args);
		}

		private void CreationTrace()
		{
			Toolkit.CreationTrace(this);
		}

		/// <summary>
		/// Traces the initiation of the disposal process. This method should only be called by proxy objects
		/// when it is known that it is safe to access all the data internal to the object (and safe to
		/// throw an exception.
		/// </summary>
		protected void InitialDisposalTrace()
		{
			Toolkit.InitialDisposalTrace(this);
		}

		/// <summary>
		/// Traces the completion of the disposal process. This method should only be called by proxy objects
		/// when it is safe to throw an exception.
		/// </summary>
		protected void FinalDisposalTrace()
		{
			Toolkit.FinalDisposalTrace(this);
		}

		/// <summary>
		/// Traces a message corresponding to the initiation of a client API call.
		/// </summary>
		/// <param name="format">Format specifier for the supplied trace message.</param>
		/// <param name="args">Zero or more argument objects which are formatted to create the final trace output.</param>
		internal void ClientCallTrace(String format, params Object[] args)
		{
			Toolkit.ClientCallTrace(this, format, args);
		}

		/// <summary>
		/// Traces a message corresponding to the receipt of a CTI event.
		/// </summary>
		/// <param name="format">Format specifier for the supplied trace message.</param>
		/// <param name="args">Zero or more argument objects which are formatted to create the final trace output.</param>
		internal void ServerEventTrace(String format, params Object[] args)
		{
			Toolkit.ServerEventTrace(this, this, format, args);
		}

		#endregion


		/// <summary>
		/// Returns the name of the proxy object.
		/// </summary>
		/// <returns>The name of the proxy object.</returns>
		public override String ToString()
		{
			return _resDesc.Name;
		}

		#region Dispose handling

		protected virtual void Dispose(Boolean disposing)
		{
			// Release any event handlers.
			DeleteAllEventHandlers();
		}

		public Boolean IsDisposed
		{
			get { return _disposed == 1; }
		}

		public void Dispose()
		{
			if (Interlocked.Exchange(ref _disposed, 1) == 0)    // Dispose hasn't already been run
			{
				Dispose(true);
				// Called only after a successful first Dispose, so the finalizer does not repeat
				// the work.
				GC.SuppressFinalize(this);
			}
		}

		#endregion
	}
}
