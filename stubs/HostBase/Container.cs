// Stand-in for the host container (ObjectPanarchy): context interfaces, their attributes and a context that builds the module from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using Microsoft.Practices.ObjectBuilder;

namespace Daldarix.ObjectPanarchy.Panarchy.Attributes
{
    public enum CreationRules
    {
        Singleton,
        NewInstance
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class ImplementationAttribute : Attribute
    {
        public ImplementationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
    public class ProvidesAttribute : Attribute
    {
        public ProvidesAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class BuildAttribute : Attribute
    {
        public BuildAttribute(CreationRules rule)
        {
            Rule = rule;
        }

        public CreationRules Rule { get; }
    }
}

namespace Daldarix.ObjectPanarchy.Panarchy
{
    public interface IContext
    {
        // Builds a concrete class nobody registered; default when nothing can answer.
        T Get<T>();

        object Get(Type type);

        // Only registered or context-declared services; default when there is none.
        T GetService<T>();
    }

    public interface IHierarchicalContext : IContext
    {
    }

    // One context: registered host instances, lazy registrations (factory or type) and the
    // members of the context interfaces added to it. Among context members the first to name a
    // type wins; an explicit registration replaces what was there.
    public class PanarchyContext : IHierarchicalContext, IDisposable
    {
        private class Entry
        {
            public string Id;
            public Type Implementation;
            public Func<IContext, object> Factory;
            public CreationRules Rule;
            public bool HasInstance;
            public object Instance;
        }

        private readonly object sync = new object();
        private readonly Dictionary<Type, Entry> entries = new Dictionary<Type, Entry>();
        private readonly List<IBuilderAware> builtUp = new List<IBuilderAware>();
        private readonly HashSet<Type> building = new HashSet<Type>();
        private readonly PanarchyContext parent;

        public PanarchyContext(params Type[] contextInterfaces)
            : this(null, contextInterfaces)
        {
        }

        public PanarchyContext(PanarchyContext parent, params Type[] contextInterfaces)
        {
            this.parent = parent;
            foreach (var contextInterface in contextInterfaces)
            {
                AddContext(contextInterface);
            }
        }

        public void AddContext<TContext>()
        {
            AddContext(typeof(TContext));
        }

        public void AddContext(Type contextInterface)
        {
            var interfaces = new[] { contextInterface }.Concat(contextInterface.GetInterfaces())
                .Where(i => i != typeof(IContext) && i != typeof(IHierarchicalContext));
            foreach (var face in interfaces)
            {
                foreach (var property in face.GetProperties())
                {
                    AddMember(property, property.PropertyType, CreationRules.Singleton);
                }
                foreach (var method in face.GetMethods().Where(m => !m.IsSpecialName))
                {
                    AddMember(method, method.ReturnType, CreationRules.NewInstance);
                }
            }
        }

        private void AddMember(MemberInfo member, Type memberType, CreationRules rule)
        {
            var implementation = member.GetCustomAttribute<ImplementationAttribute>()?.Type ?? memberType;
            var build = member.GetCustomAttribute<BuildAttribute>();
            var entry = new Entry { Id = member.Name, Implementation = implementation, Rule = build?.Rule ?? rule };
            Add(memberType, entry, false);
            Add(implementation, entry, false);
            foreach (var provides in member.GetCustomAttributes<ProvidesAttribute>())
            {
                Add(provides.Type, entry, false);
            }
        }

        private void Add(Type type, Entry entry, bool replace)
        {
            lock (sync)
            {
                if (replace || !entries.ContainsKey(type))
                {
                    entries[type] = entry;
                }
            }
        }

        public void RegisterInstance<T>(T instance)
        {
            RegisterInstance(typeof(T), instance);
        }

        public void RegisterInstance(Type serviceType, object instance)
        {
            Add(serviceType, new Entry { Id = serviceType.Name, HasInstance = true, Instance = instance }, true);
        }

        // The factory runs only when the service is first asked for (or on every request for NewInstance).
        public void RegisterFactory<T>(Func<IContext, T> factory, CreationRules rule = CreationRules.Singleton)
        {
            Add(typeof(T), new Entry { Id = typeof(T).Name, Factory = c => factory(c), Rule = rule }, true);
        }

        // The implementation is built through this context only when the service is first asked for.
        public void RegisterType<TService, TImplementation>(CreationRules rule = CreationRules.Singleton)
            where TImplementation : TService
        {
            RegisterType(typeof(TService), typeof(TImplementation), rule);
        }

        public void RegisterType(Type serviceType, Type implementation, CreationRules rule = CreationRules.Singleton)
        {
            Add(serviceType, new Entry { Id = serviceType.Name, Implementation = implementation, Rule = rule }, true);
        }

        public T Get<T>()
        {
            return (T)(Resolve(typeof(T), true) ?? default(T));
        }

        public T GetService<T>()
        {
            return (T)(Resolve(typeof(T), false) ?? default(T));
        }

        public object Get(Type type)
        {
            return Resolve(type, true);
        }

        public bool IsRegistered(Type type)
        {
            lock (sync)
            {
                return entries.ContainsKey(type) || (parent != null && parent.IsRegistered(type));
            }
        }

        private object Resolve(Type type, bool buildUnknown)
        {
            if (type == typeof(IContext) || type == typeof(IHierarchicalContext) || type == typeof(PanarchyContext))
            {
                return this;
            }
            lock (sync)
            {
                if (entries.TryGetValue(type, out var entry))
                {
                    return Produce(entry);
                }
                if (parent != null && parent.IsRegistered(type))
                {
                    return parent.Resolve(type, false);
                }
                if (buildUnknown && IsBuildable(type))
                {
                    return Build(type, type.FullName);
                }
                return null;
            }
        }

        // Concrete classes of the host and the module; framework types are never built.
        private static bool IsBuildable(Type type)
        {
            var space = type.Namespace ?? "";
            return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
                && !space.StartsWith("System") && !space.StartsWith("Microsoft.Win32");
        }

        private object Produce(Entry entry)
        {
            if (entry.HasInstance)
            {
                return entry.Instance;
            }
            var instance = entry.Factory != null ? entry.Factory(this) : Build(entry.Implementation, entry.Id);
            if (entry.Rule == CreationRules.Singleton)
            {
                entry.Instance = instance;
                entry.HasInstance = true;
            }
            return instance;
        }

        // Constructor injection through the public constructor with the most parameters.
        private object Build(Type type, string id)
        {
            if (!building.Add(type))
            {
                throw new InvalidOperationException("Circular dependency while building " + type.FullName);
            }
            try
            {
                var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
                if (constructor == null)
                {
                    throw new InvalidOperationException("No public constructor on " + type.FullName);
                }
                var arguments = constructor.GetParameters().Select(p => ResolveParameter(type, p)).ToArray();
                var instance = constructor.Invoke(arguments);
                if (instance is IBuilderAware aware)
                {
                    builtUp.Add(aware);
                    aware.OnBuiltUp(id);
                }
                return instance;
            }
            finally
            {
                building.Remove(type);
            }
        }

        private object ResolveParameter(Type owner, ParameterInfo parameter)
        {
            var value = Resolve(parameter.ParameterType, true);
            if (value == null && parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }
            if (value == null)
            {
                throw new InvalidOperationException("Cannot resolve " + parameter.ParameterType.FullName + " for parameter '" + parameter.Name + "' of " + owner.FullName);
            }
            return value;
        }

        // OnTearingDown on everything this context built, newest first; cached instances are dropped.
        public void TearDown()
        {
            List<IBuilderAware> toTearDown;
            lock (sync)
            {
                toTearDown = builtUp.AsEnumerable().Reverse().ToList();
                builtUp.Clear();
                foreach (var entry in entries.Values.Where(e => e.Factory != null || e.Implementation != null))
                {
                    entry.HasInstance = false;
                    entry.Instance = null;
                }
            }
            foreach (var aware in toTearDown)
            {
                aware.OnTearingDown();
            }
        }

        public void Dispose()
        {
            TearDown();
        }
    }
}
