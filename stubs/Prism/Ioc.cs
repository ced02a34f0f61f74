// Stand-in for Prism's container abstraction (Prism is not served here): registration and
// resolution handed on to the served Unity container, and the static locator that reaches it.
using System;
using Prism.Ioc;
using Unity;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();

        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
    }

    public static class ContainerLocator
    {
        /// <summary>
        /// The application's container; set once when the application starts.
        /// </summary>
        public static IContainerProvider Container { get; set; }
    }
}

namespace Prism.Unity
{
    public class UnityContainerExtension : IContainerProvider, IContainerRegistry
    {
        private readonly IUnityContainer _container = new UnityContainer();

        public T Resolve<T>() => _container.Resolve<T>();

        public object Resolve(Type type) => _container.Resolve(type);

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            _container.RegisterSingleton<TFrom, TTo>();
        }
    }
}
