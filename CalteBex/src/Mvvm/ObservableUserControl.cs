using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace CalteBex.Mvvm
{
    /// <summary>
    /// For use in a user control - the ObservableUserControl implements the INotifyPropertyChanged interface in our testing structure. Use this user control as parent for a user control
    /// whenever you want to bind to an ObservableProperties object.
    /// </summary>
    public class ObservableUserControl : UserControl, INotifyPropertyChanged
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

            // Null is tested first so Equals never runs on null, and a null current value always
            // counts as a change. With ForcePropertyChange set, equal values still notify.
            if (currentvalue == null ||
                !currentvalue.Equals(newvalue) ||  // observable properties is generic, so we can use Equals method, a method that object class provides. No need to use != operator, 
                ForcePropertyChange)
            {
                // Assign before raising the event so bindings that reread the property get the new
                // value.
                currentvalue = newvalue;
                OnPropertyChanged(name);
                // The result tells the setter whether a notification was sent.
                valuechanged = true;
            }

            return valuechanged;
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
            // Copy the delegate so an unsubscribe on another thread after the null check cannot
            // cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }


}
