/*
 * Raises INotifyPropertyChanged events for derived models and can also mark a dirty flag on each
 * notification. Every setter helper funnels into Notify(string, bool?), which first reports to a
 * NotifyBaseChanges provider when tracking applies and then raises PropertyChanged. EnableTracking
 * must run before any tracked notification, because Notify throws when tracking is requested
 * without a provider. NotifyBaseChanges keeps its IsChanged flag set until AcceptChanges clears
 * it.
 */
using System;


using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Renlerex.App.Base
{
    public class NotifyBase : INotifyPropertyChanged
    {

        public NotifyBase()
        {

        }


        public event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Stays null until EnableTracking runs; Notify throws if tracking is requested while it is
        /// null.
        /// </summary>
        private NotifyBaseChanges _Changes { get; set; } = null;

        /// <summary>
        /// Do a generic notifications action
        /// </summary>
        /// <param name="action">Optionally, an action that is done within the notification.
        /// Generally this isn't needed unless you need to track data that is not performed <see cref="SetNotify{T}(ref T, T, string, bool?)"/>
        /// </param>
        /// <param name="propertyName">The property that is being notified</param>
        /// <param name="tracking">When true, the tracked changes gets notified
        ///NOTE: changed notifications are always set 
        ///</param>
        protected virtual void DoNotify(Action action, [CallerMemberName] string propertyName = "", bool? tracking = default)
        {
            // The action runs before the notification, so handlers see its effects; if it throws,
            // nothing is notified.
            action?.Invoke();
            Notify(propertyName, tracking);
        }


        /// <summary>
        /// Set a notificationable value 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="var">The Resource variable. This should refer to the internal variable of the notification. Any setter should call SetNotify</param>
        /// <param name="value">The value to assign to the variable</param>
        /// <param name="propertyName">The notification value. Defaults to the current property. </param>
        /// <param name="tracking">When true, the tracked changes gets notified
        ///NOTE: changed notifications are always set 
        ///</param>
        protected virtual void SetNotify<T>(ref T var, T value, [CallerMemberName] string propertyName = "", bool? tracking = default)
        {
            // Assigns and notifies unconditionally, even when the value is unchanged, so a tracked
            // property is marked dirty on every set.
            var = value;
            Notify(propertyName, tracking);
        }


        /// <summary>
        /// Set a notificationable value only if it is a different value (reference equals or Equals(..)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="var">The Resource variable. This should refer to the internal variable of the notification. Any setter should call SetNotify</param>
        /// <param name="value">The value to assign to the variable</param>
        /// <param name="propertyName">The notification value. Defaults to the current property. </param>
        /// <param name="tracking">When true, the tracked changes gets notified
        ///NOTE: changed notifications are always set 
        ///</param>
        protected virtual void SetNotifyIfDiff<T>(ref T var, T value, [CallerMemberName] string propertyName = "", bool? tracking = default)
        {
            // A null field changes only to a non-null value; otherwise Equals decides, so setting
            // "a" over "a" raises nothing. For a non-nullable value type the null test is always
            // false and Equals compares the values.
            if (var == null ? value != null : !var.Equals(value))
            {
                var = value;

                Notify(propertyName, tracking);
            }
        }

        /// <summary>
        /// Notifies if a condition is true
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="propertyName"></param>
        /// <param name="tracking"></param>
        protected virtual void NotifyIf(Func<bool> condition, [CallerMemberName] string propertyName = "", bool? tracking = default)
        {
            // A null condition counts as false, so nothing is notified.
            if (condition?.Invoke() ?? false) Notify(propertyName, tracking);
        }


        protected virtual void Notify(params string[] propertyNames)
        {
            // Notify(name) binds to the single-name overload, which applies in its normal form, so
            // this loop does not recurse and each name uses the instance TrackChanges setting.
            foreach (var name in propertyNames)
                Notify(name);
        }

        protected virtual void Notify(bool tracking, params string[] propertyNames)
        {
            // The tracking value is passed for every name, so true forces tracking even when
            // TrackChanges is off.
            foreach (var name in propertyNames)
                Notify(name, tracking);
        }

        protected virtual void Notify([CallerMemberName] string propertyName = "", bool? tracking = default)
        {

            // A null tracking argument falls back to TrackChanges; an explicit true or false
            // overrides it for this call only.
            if (tracking ?? TrackChanges)
            {
                if (_Changes != null)
                {
                    // Tracking runs before PropertyChanged, so when it throws no change event is
                    // raised, although SetNotify has already assigned the field.
                    _Changes.TrackChange(this, propertyName);
                }
                else throw new ArgumentException("A tracking provider has not been set up");
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region 
        /// <summary>
        /// Off by default; EnableTracking turns it on for this instance only, while the provider it
        /// attaches may be shared.
        /// </summary>
        protected bool TrackChanges { get; set; } = false;




        /// <summary>
        /// Passing null turns tracking on without a provider, so the next notification that uses
        /// the instance setting throws ArgumentException.
        /// </summary>
        protected void EnableTracking(NotifyBaseChanges provider = null)
        {
            TrackChanges = true;
            _Changes = provider;
        }

        protected void EnableTracking()

        {
            // A call with no arguments binds here rather than to the optional-parameter overload,
            // attaching the shared Default provider, so every object enabled this way marks the
            // same IsChanged flag.
            EnableTracking(NotifyBaseChanges.Default);
        }
        #endregion
    }



    /// <summary>
    /// Provides a change tracker for changes to a class.
    /// </summary>
    public class NotifyBaseChanges : INotifyPropertyChanged, IChangeTracking
    {
        private bool _isChanged = false;

        private bool _isEnabled = true;


        /// <summary>
        /// One process-wide instance, created when the type is first initialized.
        /// </summary>
        static NotifyBaseChanges _default = new NotifyBaseChanges();

        /// <summary>
        /// Gets the default changes notification provider
        /// You can access this property directly, or use <see cref="NotifyBase.EnableTracking()"/> in a descended <see cref="NotifyBase"/> object.
        /// </summary>
        public static NotifyBaseChanges Default
        {
            get
            {
                return _default;
            }
        }

        /// <summary>
        /// Occurs when a property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;



        public event EventHandler<DirtyChangedEventArgs> DirtyChanged;

        /// <summary>
        /// Gets a value indicating whether if provider has been updated since the last accept changes
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return _isChanged;
            }

            private set
            {
                _isChanged = value;
                // Raised on every assignment, including setting true when it is already true,
                // because the setter does not compare values.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChanged)));
            }
        }

        /// <summary>
        /// Gets or set a value indicating if change tracking is enabled on the provider.
        /// You can do this via <see cref="NotifyBase.EnableTracking(NotifyBaseChanges)"/> if the provider is a <see cref="NotifyBase"/> descended object
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrackChange(object source, string propertyName)
        {

            // When disabled, calls are ignored entirely: IsChanged stays as it is and DirtyChanged
            // is not raised.
            if (IsEnabled)
            {
                IsChanged = true;
                // DirtyChanged fires for every tracked change, not only the first, and carries the
                // source object and the property name.
                if (DirtyChanged != null)
                {
                    DirtyChanged(this, new DirtyChangedEventArgs()
                    {
                        OriginalSource = source,
                        PropertyName = propertyName,
                        IsSet = true
                    });
                }
            }
        }


        // This method updates the current state of the changed object to the "unchanged" state.

        public void AcceptChanges()
        {
            // Passes null as the source of the DirtyChanged event.
            AcceptChanges(null);
        }

        public void AcceptChanges(object source)
        {
            // Only a dirty provider raises anything, so a second AcceptChanges in a row is silent;
            // IsEnabled is not checked here.
            if (IsChanged)
            {
                IsChanged = false;

                if (DirtyChanged != null)
                {
                    DirtyChanged(this, new DirtyChangedEventArgs()
                    {
                        OriginalSource = source,
                        PropertyName = null,
                        IsSet = false
                    });
                }
            }
        }
    }

    public class DirtyChangedEventArgs : EventArgs
    {

        /// <summary>
        /// The setters are protected internal, so only this assembly or derived classes fill these
        /// values.
        /// </summary>
        public object OriginalSource { get; protected internal set; }
        public string PropertyName { get; protected internal set; }
        public bool IsSet { get; protected internal set; }


        public override string ToString()
        {
            // Doubled braces produce literal braces: PropertyName "Name" with IsSet true yields
            // {Name Changed}.
            return IsSet ? $"{{{PropertyName} Changed}}" : "{No Changes}";
        }
    }
}
