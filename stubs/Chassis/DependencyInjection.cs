/*
 * Stand-in for the service framework's dependency injection library. DependencyFactoryBase hands
 * every registration on to the Unity container; the factory is also the IDependencyResolver that
 * services are given. The extension methods register settings, hosted services and controllers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Unity;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyResolver
    {
        T Resolve<T>();

        T Resolve<T>(string name);
    }

    public abstract class DependencyFactoryBase : IDependencyResolver
    {
        private readonly List<Action> initializeActions = new List<Action>();

        internal IUnityContainer Container { get; } = new UnityContainer();

        internal IConfiguration Configuration { get; set; }

        internal List<string> ServiceNames { get; } = new List<string>();

        internal List<Type> ControllerTypes { get; } = new List<Type>();

        public void RegisterType<TFrom, TTo>() where TTo : TFrom => this.Container.RegisterType<TFrom, TTo>();

        public void RegisterTypeAsSingleton<TFrom, TTo>() where TTo : TFrom => this.Container.RegisterSingleton<TFrom, TTo>();

        public void RegisterTypeAsSingleton<TFrom, TTo>(string name) where TTo : TFrom => this.Container.RegisterSingleton<TFrom, TTo>(name);

        public void RegisterTypeAsSingleton<TFrom, TTo>(Func<TTo> factory) where TTo : TFrom =>
            this.Container.RegisterFactory<TFrom>(container => factory(), FactoryLifetime.Singleton);

        public T Resolve<T>() => this.Container.Resolve<T>();

        public T Resolve<T>(string name) => this.Container.Resolve<T>(name);

        public void AddInitializeAction(Action action) => this.initializeActions.Add(action);

        protected abstract void OnInitialize();

        internal void Initialize()
        {
            this.Container.RegisterInstance<IDependencyResolver>(this);
            this.OnInitialize();
            this.initializeActions.ForEach(action => action());
        }
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase
        where T : DependencyFactoryBase<T>, new()
    {
        public static T Instance { get; } = new T();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }

    public static class ConfigRegistration
    {
        /// <summary>
        /// Binds the section that the class's ConfigSection attribute names (the class name where it
        /// has none) and registers the instance as TI; a missing section gives an unset instance.
        /// </summary>
        public static void RegisterConfig<TI, TC>(this DependencyFactoryBase factory) where TC : TI, new()
        {
            var section = typeof(TC).GetCustomAttribute<ConfigSectionAttribute>()?.Name ?? typeof(TC).Name;
            factory.Container.RegisterInstance<TI>(factory.Configuration.GetSection(section).Get<TC>() ?? new TC());
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public static class ServiceRegistration
    {
        /// <summary>
        /// Registers T as a singleton hosted service named by its full name; the host runs that instance.
        /// </summary>
        public static void RegisterService<T>(this DependencyFactoryBase factory) where T : IHostedService
        {
            factory.Container.RegisterSingleton<IHostedService, T>(typeof(T).FullName);
            factory.ServiceNames.Add(typeof(T).FullName);
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Hosting
{
    public static class HostControllerRegistration
    {
        public static void RegisterHostController<T>(this DependencyFactoryBase factory) => factory.ControllerTypes.Add(typeof(T));
    }
}
