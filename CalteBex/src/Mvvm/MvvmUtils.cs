/*
 * Runs an action on the WPF UI thread. It runs directly when already on that thread or when no
 * Application exists, and otherwise goes through a blocking Dispatcher.Invoke.
 */
using System;
using System.Windows;

namespace CalteBex.Mvvm
{
    public class MvvmUtils
    {
        public static void Invoke(Action cmd)
        {
            var app = Application.Current;

            if (app == null || app.Dispatcher.CheckAccess())
                cmd();
            else
                app.Dispatcher.Invoke(cmd);
        }
    }
}
