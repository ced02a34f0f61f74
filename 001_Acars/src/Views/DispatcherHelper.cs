using System;
using System.Windows;
using System.Windows.Threading;

namespace Acars.Views
{
    public static class DispatcherHelper
    {
        /// <summary>
        /// Uses the Application's dispatcher. Application.Current must exist, otherwise it throws.
        /// </summary>
        public static void RunOnMainThread(Action action)
        {
            RunOnUIThread(Application.Current, action);
        }

        private static void RunOnUIThread(this DispatcherObject d, Action action)
        {
            var dispatcher = d.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                // the code below is invoked if this method is called
                // on the same thread as did the Dispatcher object (i.e. the UI thread).
                action();
            }
            else
            {
                // the code below is invoked if this method is called
                // NOT on the same thread as did the Dispatcher object (i.e. a background thread).
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
