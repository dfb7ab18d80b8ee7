// Stands in for the Stylet MVVM framework (not served by any registry here): the StyletIoC
// container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Stylet;

namespace StyletIoC
{
    /// <summary>
    /// Container and its builder in one: bound instances are singletons; a concrete class of an
    /// autobound assembly is built anew on each Get, through its public constructor with the most
    /// parameters, each parameter got from the container.
    /// </summary>
    internal class Container : IContainer, IStyletIoCBuilder
    {
        private readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();
        private readonly HashSet<Assembly> autobound = new HashSet<Assembly>();

        /// <summary>
        /// Binds the type to one instance.
        /// </summary>
        public void BindSingleton(Type type, object instance)
        {
            singletons[type] = instance;
        }

        public void Autobind(params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                autobound.Add(assembly);
            }
        }

        public T Get<T>(string key = null)
        {
            return (T)Get(typeof(T), key);
        }

        public object Get(Type type, string key = null)
        {
            if (singletons.TryGetValue(type, out object instance))
            {
                return instance;
            }
            if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters || !autobound.Contains(type.Assembly))
            {
                throw new InvalidOperationException("StyletIoC cannot build " + type.FullName + ": it is not bound and not a concrete class of an autobound assembly");
            }
            ConstructorInfo constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
            {
                throw new InvalidOperationException("StyletIoC cannot build " + type.FullName + ": it has no public constructor");
            }
            object[] arguments = constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray();
            return Invoker.Run(() => constructor.Invoke(arguments));
        }
    }
}
