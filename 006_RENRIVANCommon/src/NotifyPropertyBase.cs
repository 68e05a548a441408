using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;

namespace RENRIVAN.Common {

	/// <summary>   A notify property base.
	///             
	///             Abstract base class for notification INotifyPropertyChanged behavior.
	///             Call NotifyPropertyChanged(string) when setting properties, this wil raise the PropertyChanged event and
	///             allow the control or binding engine to handle the information accordingly. Warning: If you raise events while
	///             not on the UI thread and bind to controls the controls will throwing a Cross-Threading Exception when the
	///             control refreshes. Set EventsContext to the UI context to have events posted to that thread.
	///             
	///             You do not have to set your properties to virtual, you should if you intend to derive from this class and override a property.</summary>
	/// <seealso cref="T:System.ComponentModel.INotifyPropertyChanged"/>

	public abstract class NotifyPropertyBase : INotifyPropertyChanged {

		protected SynchronizationContext mEventsContext;
		public SynchronizationContext EventsContext {
			get {
				return mEventsContext;
			}
			set {
				mEventsContext = value;
			}
		}

		#region Notification
		public event PropertyChangedEventHandler PropertyChanged;
		public NotifyPropertyBase(SynchronizationContext eventsContext = null  ) {
			this.mEventsContext = eventsContext;
		}
		protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName]string name = null) {
			
			// Object.Equals handles null on either side. An equal value raises no notice and
			// returns false.
			if ( Object.Equals(storage, value) ) {
				return false;
			}
			storage = value;
			NotifyPropertyChanged(name);
			return true;
		}
		/// <summary>
		/// Raises the PropertyChanged event for the property specified. 
		///
		/// Also provides for Synchronizing Events so that they are always called on the correct thread. when invoked.
		/// so use this method everytime you set a property instead of NotifyPropertyChanged(this,....) so you don't lose that ability at a later date.
		/// </summary>
		/// <param name="name"></param>
		
		protected void NotifyPropertyChanged([CallerMemberName]string name = null) {
			// With no context, or when already running on it, handlers run at once on this thread.
			// Otherwise the notice is posted and runs later, after this method returns.
			if ( this.mEventsContext == null || this.mEventsContext == System.Threading.SynchronizationContext.Current ) {
				#region Raise on same Thread
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				#endregion
			} else {
				#region Different Source, so Post Property Event Request

				// The name travels as the post state. The handler list is read when the callback
				// runs, not when it is posted.
				SendOrPostCallback d1 = new SendOrPostCallback( s => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s as string)); } );
				this.mEventsContext.Post(d1, name);

				#endregion
			}
		}
		/// <summary>
		/// If all the properties of your object are effected you can call this method. Tells bindings to rebind with Source.
		/// </summary>
		protected void NotifyAllPropertiesChanged() {
			// A null name tells bindings that every property changed.
			NotifyPropertyChanged(null);
		}
		#endregion
		public class LazyProperty<T> where T : class {
			private T mValue;		// Storage for value.
			private NotifyPropertyBase mOwner;
			private Func<T> mCreateFunc;
			readonly private string[] mDependentOwnerProperties;
			public T Value {
				get {
					// A null value counts as not yet created, so a factory that returns null is
					// called again on every read.
					if ( mValue == null ) {
						mValue = mCreateFunc.Invoke();
					}
					return mValue;
				}
			}
			public LazyProperty(Func<T> createFunc) {
				this.mCreateFunc = createFunc;
			}
			public LazyProperty(Func<T> createFunc, NotifyPropertyBase owner, params string[] dependentOwnerProperties) {
				this.mCreateFunc = createFunc;
				this.mOwner = owner;
				this.mDependentOwnerProperties = dependentOwnerProperties;
			}
			/// <summary>
			/// Passing null makes the next read of Value call the factory again. Passing a value
			/// stores it directly.
			/// </summary>
			public void Reset(T value = null) {
				this.mValue = value;
				// Only the owner-taking constructor sets an owner. With no dependent names given,
				// nothing is raised.
				if (mOwner != null) {
					foreach (var propertyName in mDependentOwnerProperties) {
						mOwner.NotifyPropertyChanged(propertyName);
					}
				}
			}
		}
	}	//	End of Abstract Class NotifyPropertyBase
}
