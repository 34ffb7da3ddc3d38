/*
 * Connects WPF routed commands to methods on objects the container builds. Initialize subscribes
 * to the container's provider-registration event. Each class marked [CommandTarget] and registered
 * under its own type gets a class-wide command binding on Window for each static RoutedCommand
 * field. An initialize hook records each newly built instance in _targets. The bindings look that
 * instance up only when the command runs, so until the container has built one, Execute does
 * nothing and CanExecute reports false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using LorriNo.Core.IoC;

namespace LorriNo.Wpf.IoC
{
    /// <summary>
    /// Container plugin: for each [CommandTarget] class it registers a command binding on every
    /// window for each static RoutedCommand field, run by the instance the container built last.
    /// </summary>
    public class CommandTargetPlugin : IContainerPlugin
    {
        /// <summary>
        /// Maps each command-target type to its most recently built instance; a later build
        /// replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<Type, object> _targets = new Dictionary<Type, object>();

        public void Initialize(Container container)
        {
            container.PluginRegisterProvider += PluginRegisterProvider;
        }

        private void PluginRegisterProvider(object sender, Container.PluginRegisterProviderEventArgs e)
        {
            // A provider is registered under its own type first, so this binds each class once.
            if (e.Service != e.Provider || !e.Provider.IsDefined(typeof(CommandTargetAttribute), false))
                return;
            e.InitializeProvider.Add((s, args) => _targets[e.Provider] = args.NewProvider);
            foreach (FieldInfo field in e.Provider.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (typeof(RoutedCommand).IsAssignableFrom(field.FieldType))
                    Bind(e.Provider, (RoutedCommand)field.GetValue(null), field.Name);
            }
        }

        private void Bind(Type type, RoutedCommand command, string name)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            MethodInfo execute = type.GetMethod(name + "Execute", flags);
            MethodInfo canExecute = type.GetMethod(name + "CanExecute", flags);
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(command,
                (sender, e) =>
                {
                    object target;
                    if (execute != null && _targets.TryGetValue(type, out target))
                        Invoke(execute, target, e.Parameter);
                },
                (sender, e) =>
                {
                    object target;
                    // A class with no matching Execute method keeps the command disabled; one with
                    // no CanExecute method enables it as soon as an instance exists. A CanExecute
                    // method must return bool for this cast.
                    e.CanExecute = execute != null && _targets.TryGetValue(type, out target)
                        && (canExecute == null || (bool)Invoke(canExecute, target, e.Parameter));
                }));
        }

        private static object Invoke(MethodInfo method, object target, object parameter)
        {
            // The command parameter is passed only to a method with exactly one parameter; a
            // method with any other parameter count is called with no arguments.
            return method.Invoke(target, method.GetParameters().Length == 1 ? new[] { parameter } : new object[0]);
        }
    }
}
