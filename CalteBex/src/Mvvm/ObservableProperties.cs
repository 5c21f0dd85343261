using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace CalteBex.Mvvm
{
    /// <summary>
    /// Base class for a collection of observaable properties - which means they implement the INotifyPropertyChanged pattern. They are observable by the XAML.
    /// Only create one instance of this class and then use that single instance to bind to controls. Every control will update correctly when a PropertyChanged event is raised.
    /// </summary>
    public class ObservableProperties : INotifyPropertyChanged
    {
        /// <summary>
        /// Setting true enables properties to always notify even if value has not changed.
        /// </summary>
        protected bool ForcePropertyChange { get; set; }

        /// <summary>
        /// Sets the value - use this in your setters to set the backing value and cause the property changed event to fire.
        /// </summary>
        /// <typeparam name="t"></typeparam>
        /// <param name="currentvalue"></param>
        /// <param name="newvalue"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        protected bool SetValue<t>(ref t currentvalue, t newvalue, [CallerMemberName] string name = null)
        {
            bool valuechanged = false;

            // The null check comes first so Equals is never called on a null current value. A null
            // current value always counts as a change, so null replaced by null still notifies.
            // Equals uses the type's own override, so reference types without one compare by
            // identity.
            if (currentvalue == null ||
                !currentvalue.Equals(newvalue) ||  // observable properties is generic, so we can use Equals method, a method that object class provides. No need to use != operator, 
                ForcePropertyChange)
            {
                // Assign before notifying so handlers that read the property already see the new
                // value.
                currentvalue = newvalue;
                OnPropertyChanged(name);
                valuechanged = true;
            }

            return valuechanged;
        }

        /// <summary>
        /// Returns the name of the property the expression reads, as in GetName(() => Prop).
        /// </summary>
        protected static string GetName<t>(Expression<Func<t>> property)
        {
            return ((MemberExpression)property.Body).Member.Name;
        }

        /// <summary>
        /// See the INotifyPropertyChanged documentation.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies that a property has been changed. Called by all setters that return an altered value. This method should not be called separately - rather it's called
        /// automatically in SetValue(), based on the value returned from SetValue(), in property setters.
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Copy the delegate so a handler removed on another thread between the check and the
            // call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Notifies that a property has been changed. Called by all setters that return an altered value. This method should not be called separately - rather it's called
        /// automatically in SetValue(), based on the value returned from SetValue(), in property setters.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="name"></param>
        protected void OnPropertyChanged(object sender, [CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // The event reports the given sender, not this instance, as its source.
                handler(sender, new PropertyChangedEventArgs(name));
            }
        }
    }
}
