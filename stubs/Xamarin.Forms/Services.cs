// Stand-in for Xamarin.Forms: Device (main-thread dispatcher and timers, run by FormsHost), DependencyService
// (Register, Get and [assembly: Dependency] scanned from the loaded assemblies), Command and AutomationProperties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        // What the platform set (FormsHost.RuntimePlatform).
        public static string RuntimePlatform => FormsHost.RuntimePlatform;

        internal static IReadOnlyList<string> Flags { get; private set; } = Array.Empty<string>();

        public static void SetFlags(IReadOnlyList<string> flags)
        {
            Flags = flags;
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            FormsHost.Post(action);
        }

        // The callback runs on the main thread every interval for as long as it returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            FormsHost.StartTimer(interval, callback);
        }
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
        NewInstance
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object s_lock = new object();
        static readonly List<Type> s_implementors = new List<Type>();
        static readonly Dictionary<Type, Type> s_registered = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> s_globalInstances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> s_scanned = new HashSet<Assembly>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (s_lock)
            {
                Type implementor = FindImplementor(typeof(T));
                if (implementor == null)
                {
                    // On each miss this scans only the assemblies loaded since the last scan.
                    // Xamarin.Forms scans once, at its first use.
                    ScanAssemblies();
                    implementor = FindImplementor(typeof(T));
                }
                if (implementor == null)
                    return null;
                if (fetchTarget == DependencyFetchTarget.NewInstance)
                    return (T)Activator.CreateInstance(implementor);
                // Global instances are cached per implementing type, so one class found for two
                // interfaces hands the same object to both. Xamarin.Forms keeps one global
                // instance per requested type.
                if (!s_globalInstances.TryGetValue(implementor, out object instance))
                {
                    instance = Activator.CreateInstance(implementor);
                    s_globalInstances.Add(implementor, instance);
                }
                return (T)instance;
            }
        }

        public static void Register<T>() where T : class
        {
            lock (s_lock)
            {
                if (!s_implementors.Contains(typeof(T)))
                    s_implementors.Add(typeof(T));
            }
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (s_lock)
                s_registered[typeof(T)] = typeof(TImpl);
        }

        static Type FindImplementor(Type service)
        {
            if (s_registered.TryGetValue(service, out Type registered))
                return registered;
            return s_implementors.FirstOrDefault(service.IsAssignableFrom);
        }

        static void ScanAssemblies()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!s_scanned.Add(assembly) || assembly.IsDynamic)
                    continue;
                foreach (DependencyAttribute attribute in assembly.GetCustomAttributes<DependencyAttribute>())
                {
                    if (!s_implementors.Contains(attribute.Implementor))
                        s_implementors.Add(attribute.Implementor);
                }
            }
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public Command(Action execute) : this(execute, null)
        {
        }

        public Command(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));
            _execute = parameter => execute();
            if (canExecute != null)
                _canExecute = parameter => canExecute();
        }

        internal Command(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        public void ChangeCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // A parameter of another type than T is ignored (the command does nothing), as in Xamarin.Forms.
    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute)
            : base(parameter => { if (IsValidParameter(parameter)) execute((T)parameter); }, null)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));
        }

        static bool IsValidParameter(object parameter)
        {
            if (parameter != null)
                return parameter is T;
            return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
        }
    }

    public static class AutomationProperties
    {
        public static readonly BindableProperty HelpTextProperty = BindableProperty.CreateAttached("HelpText", typeof(string), typeof(AutomationProperties), null);
        public static readonly BindableProperty IsInAccessibleTreeProperty = BindableProperty.CreateAttached("IsInAccessibleTree", typeof(bool?), typeof(AutomationProperties), null);
        public static readonly BindableProperty NameProperty = BindableProperty.CreateAttached("Name", typeof(string), typeof(AutomationProperties), null);

        public static void SetIsInAccessibleTree(BindableObject bindable, bool? value)
        {
            bindable.SetValue(IsInAccessibleTreeProperty, value);
        }
    }
}
