// Stand-in for Prism's ViewModelLocationProvider (Prism is not served here): explicit view to view
// model pairs, the view model made by the container when a view is wired.
using System;
using System.Collections.Generic;
using Prism.Ioc;

namespace Prism.Mvvm
{
    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<Type, Type> ViewModels = new();

        public static void Register<TView, TViewModel>()
        {
            lock (ViewModels)
            {
                ViewModels[typeof(TView)] = typeof(TViewModel);
            }
        }

        /// <summary>
        /// Makes the view model registered for the view's type and hands both to the callback; a
        /// view with no registration is left alone.
        /// </summary>
        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContextCallback)
        {
            Type viewModelType;
            lock (ViewModels)
            {
                if (!ViewModels.TryGetValue(view.GetType(), out viewModelType))
                {
                    return;
                }
            }

            setDataContextCallback(view, ContainerLocator.Container.Resolve(viewModelType));
        }
    }
}
