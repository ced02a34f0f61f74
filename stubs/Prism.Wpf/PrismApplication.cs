// Stand-in for Prism's Unity application (Prism is not served here): on start it builds the
// container, registers the event aggregator and region manager, lets the application register its
// types, creates the shell, wires its view model and shows it.
using System.Windows;
using System.Windows.Markup;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        public IContainerProvider Container { get; private set; }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var container = new UnityContainerExtension();
            Container = container;
            ContainerLocator.Container = container;
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IRegionManager, RegionManager>();
            RegisterTypes(container);

            var shell = CreateShell();
            if (shell == null)
            {
                return;
            }

            RegionManager.AutoWireViewModel(shell);
            MainWindow = shell;
            shell.Show();
        }
    }
}
