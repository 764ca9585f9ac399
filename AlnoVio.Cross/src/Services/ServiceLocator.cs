/*
 * Gives static code access to the Autofac container held in App.Container through one lazily
 * created instance. The container is read on every call rather than stored, so lookups work as
 * soon as the app has built it. While it is missing, Resolve returns the type's default, which is
 * null for services. Settings resolves ISettingsService again on each access.
 */
using System;
using Autofac;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Cross.ViewModels;

namespace AlnoVio.Cross.Services
{
    public class ServiceLocator
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on the first read of Current, and its default
        /// mode lets only one thread run the factory.
        /// </summary>
        private static readonly Lazy<ServiceLocator> _locator = new Lazy<ServiceLocator>(() => new ServiceLocator());
        public static ServiceLocator Current { get { return _locator.Value; } }

        private Autofac.IContainer _container { get { return App.Container; } }

        public ISettingsService Settings => Resolve<ISettingsService>();

        private ServiceLocator()
        {
        }

        /// <summary>
        /// Resolve a service from the Autofac container.
        /// </summary>
        public TService Resolve<TService>()
        {
            if (_container == null)
            {
                return default(TService);
            }

            return ResolveWithLifetimeScope<TService>();
        }

        public TVM ResolveViewModel<TVM>() where TVM : BaseViewModel
        {
            return ResolveWithLifetimeScope<TVM>();
        }

        public TVM ResolveDataEntryViewModel<TVM>() where TVM : class, IDataEntryViewModel
        {
            return ResolveWithLifetimeScope<TVM>();
        }

        #region Helpers

        private T ResolveWithLifetimeScope<T>()
        {
            _container.BeginLifetimeScope();
            return _container.Resolve<T>();
        }

        #endregion
    }
}
