/*
 * Base for the app's view models. It adds validation and property notification through
 * ValidatableBindableBase and implements Prism navigation. It always allows an existing instance
 * to be reused, and its navigation hooks do nothing unless a subclass overrides them.
 */
using AcarsLib.Interfaces.Validatable;
using Prism.Regions;

namespace Acars.Views.ViewModels
{
    public class ViewModelBase : ValidatableBindableBase, INavigationAware
    {
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }
}
