// Stand-in for Prism's regions (Prism is not served here): a region is the content control that
// names it with RegionManager.RegionName; it shows one view at a time. Views registered with a
// region are made by the container, with their view models, once the region appears; navigating
// shows the view whose type name the Uri gives and tells the views and view models that are
// INavigationAware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RegisterViewWithRegion(string regionName, Type viewType);

        void RequestNavigate(string regionName, Uri source);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        private static readonly Dictionary<string, ContentControl> Regions = new();

        private static event Action<string> RegionAppeared;

        private readonly Dictionary<string, List<Type>> _pending = new();
        private readonly Dictionary<string, List<FrameworkElement>> _views = new();

        public RegionManager()
        {
            RegionAppeared += CreatePendingViews;
        }

        public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

        public void RegisterViewWithRegion(string regionName, Type viewType)
        {
            if (!_pending.TryGetValue(regionName, out var types))
            {
                _pending[regionName] = types = new List<Type>();
            }

            types.Add(viewType);
            CreatePendingViews(regionName);
        }

        /// <summary>
        /// Reuses a view of that name whose view (or view model) accepts the navigation, else makes
        /// a new one of a type registered with the region; an unknown name shows nothing new.
        /// </summary>
        public void RequestNavigate(string regionName, Uri source)
        {
            if (!Regions.TryGetValue(regionName, out var region) || !_views.TryGetValue(regionName, out var views))
            {
                return;
            }

            var context = new NavigationContext(source);
            var name = source.OriginalString.Split('?')[0];
            var view = views.FirstOrDefault(v => v.GetType().Name == name
                                                 && NavigationAware(v).All(n => n.IsNavigationTarget(context)));
            if (view == null)
            {
                var type = views.Select(v => v.GetType()).FirstOrDefault(t => t.Name == name);
                if (type == null)
                {
                    return;
                }

                view = CreateView(type);
                views.Add(view);
            }

            if (region.Content is FrameworkElement active)
            {
                foreach (var aware in NavigationAware(active))
                {
                    aware.OnNavigatedFrom(context);
                }
            }

            region.Content = view;
            foreach (var aware in NavigationAware(view))
            {
                aware.OnNavigatedTo(context);
            }
        }

        /// <summary>
        /// Sets the view's DataContext to the view model registered for it, unless it has one.
        /// </summary>
        internal static void AutoWireViewModel(FrameworkElement view)
        {
            if (view.DataContext == null)
            {
                ViewModelLocationProvider.AutoWireViewModelChanged(view, (v, viewModel) => ((FrameworkElement)v).DataContext = viewModel);
            }
        }

        private static void OnRegionNameChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            Regions[(string)e.NewValue] = (ContentControl)element;
            RegionAppeared?.Invoke((string)e.NewValue);
        }

        private static IEnumerable<INavigationAware> NavigationAware(FrameworkElement view)
        {
            return new[] { view, view.DataContext }.OfType<INavigationAware>();
        }

        private static FrameworkElement CreateView(Type type)
        {
            var view = (FrameworkElement)ContainerLocator.Container.Resolve(type);
            AutoWireViewModel(view);
            return view;
        }

        /// <summary>
        /// Makes the views registered with the region once it exists; the first view made is shown
        /// while the region shows nothing.
        /// </summary>
        private void CreatePendingViews(string regionName)
        {
            if (!Regions.TryGetValue(regionName, out var region) || !_pending.TryGetValue(regionName, out var types))
            {
                return;
            }

            if (!_views.TryGetValue(regionName, out var views))
            {
                _views[regionName] = views = new List<FrameworkElement>();
            }

            foreach (var type in types.ToList())
            {
                types.Remove(type);
                var view = CreateView(type);
                views.Add(view);
                region.Content ??= view;
            }
        }
    }
}
