/*
 * Empty view model with no state or behavior of its own.
 */
namespace Acars.Views.ViewModels;

public class LiveMapViewModel : ViewModelBase
{
  public LiveMapViewModel()
  {
  }
}
