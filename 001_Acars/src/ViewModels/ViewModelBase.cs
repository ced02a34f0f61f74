/*
 * Shared base for the view models shown here. It adds no members of its own to
 * ValidatableBindableBase.
 */
using AcarsLib.Interfaces.Validatable;

namespace Acars.ViewModels
{
    public class ViewModelBase : ValidatableBindableBase
    {
    }
}
