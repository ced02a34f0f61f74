// Stand-in for Prism's navigation callbacks (Prism is not served here): what a view or its view
// model is told when a region navigates to or away from it.
using System;

namespace Prism.Regions
{
    public class NavigationContext
    {
        public NavigationContext(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);
    }
}
