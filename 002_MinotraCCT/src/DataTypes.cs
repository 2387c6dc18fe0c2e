using Minotra.CCT.ProxyLayer;

namespace Minotra.CCT {
	/// <summary>
	/// Holds both current and previous state in a Resource State change event.
	/// </summary>
	internal class FullState<T> {
		private T _currState;
		private T _prevState;
		private Reason _reason;

		/// <summary>
		/// Constructor - default.
		/// </summary>
		public FullState () {}
		/// <summary>
		/// Constructor - with initialisation.
		/// </summary>
		/// <param name="currState">Current state of the resource.</param>
		/// <param name="prevState">Previous state of the resource.</param>
		/// <param name="reason">Reason for the state change.</param>
		public FullState (T currState, T prevState, Reason reason) {
			_currState = currState;
			_prevState = prevState;
			_reason = reason;
		}

		/// <summary>
		/// Constructor - with initialisation (for Control state).
		/// </summary>
		/// <param name="currState">Current state of the resource.</param>
		/// <param name="prevState">Previous state of the resource.</param>
		public FullState (T currState, T prevState) {
			_currState = currState;
			_prevState = prevState;
		}

		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="source">The object to copy.</param>
		public FullState (FullState<T> source) {
			_currState = source._currState;
			_prevState = source._prevState;
			_reason = source._reason;
		}

		/// <summary>
		/// Gets or sets the Current State.
		/// </summary>
		/// <value>The current state of the resource.</value>
		public T CurrState {
			get { return _currState;}
			set {_currState = value;}
		}

		/// <summary>
		/// Gets or sets the Previous State.
		/// </summary>
		/// <value>The previous state of the resource.</value>
		public T PrevState {
			get { return _prevState;}
			set {_prevState = value;}
		}

		/// <summary>
		/// Gets or sets the reason for the state change.
		/// </summary>
		/// <value>The reason for the state change.</value>
		public Reason StateReason {
			get { return _reason; }
			set { _reason = value; }
		}
	}

	/// <summary>
	/// Caches one remote property value, together with the permission needed to read it. The
	/// IsEmpty flag separates "never read" from a cached default(T), such as false.
	/// </summary>
	internal class PropertyCache<T> {

		private AccessPermissions _reqdReadPerm;

		/// <summary>
		/// Constructor - initialises the object with the minimum
		/// permission required to read the remote property.
		/// </summary>
		public PropertyCache () {
			_reqdReadPerm = AccessPermissions.Examine;
		}

		/// <summary>
		/// Constructor - with initialisation of the read permission.
		/// </summary>
		/// <param name="readPermission">The minimum
		/// permission required to read the remote property.</param>
		public PropertyCache (AccessPermissions readPermission) {
			_reqdReadPerm = readPermission;
		}

		/// <summary>
		/// Gets or sets the value of the cached object's property.
		/// </summary>
		/// <value>The property's current value.</value>
		public T Value {
			// The getter reads without the lock, and returns default(T) while the cache is empty.
			get { return _value;}
			// The value and the flag are set together under the lock, so a reader checking IsEmpty
			// first never sees the flag without its value.
			set {
				lock (this) {
					_value = value;
					_containsValue = true;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the cache is empty.
		/// </summary>
		/// <value>Indicates whether the cache is empty.</value>
		/// <remarks>
		///<b>true</b> if there is no data in the cache.
		/// The value will be <b>true</b> until a
		/// <see cref="Property"/> of the type corresponding
		/// to this chache is read from the CCT server, after which the cache is
		/// refreshed with the latest value. The value is set back
		/// to <b>true</b> when the cache is cleared.</remarks>
		public bool IsEmpty {
			get { return (!_containsValue);}
		}

		/// <summary>
		/// Gets the minimum permission required to read the remote property.
		/// </summary>
		/// <value>The minimum access permission required to read the value
		/// of the remote property.</value>
		public AccessPermissions ReadPermission {
			get { return _reqdReadPerm;}
		}

		/// <summary>
		/// Empties the cache.
		/// </summary>
		public void Clear() {
			lock (this) {
				_containsValue = false;
				// Resets to default(T) so a cleared cache does not keep a stale value or a
				// reference alive.
				_value = default(T);
			}
		}

		private bool _containsValue;
		private T _value; 
	}
}
