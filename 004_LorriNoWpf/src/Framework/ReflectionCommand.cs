/*
 * Exposes a target object's method and an optional bool property as a WPF ICommand, calling both
 * through reflection. CanExecute reads the property on each query, and a PropertyChanged from the
 * target with that property's name raises CanExecuteChanged. Execute hands the method's return
 * value to AfterExecute and routes any exception to UserVisibleException.ProcessException.
 * CancelCommand uses that return value to decide whether to roll back and close the target.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using System.ComponentModel;

namespace LorriNo.Wpf.Framework
{
    public class ReflectionCommand : ICommand
    {
        MethodInfo _execute;
        PropertyInfo _canExecute;

        protected readonly object _target;

        public ReflectionCommand(object target, MethodInfo execute)
            : this(target, execute, null)
        {
        }

        public ReflectionCommand(object target, MethodInfo execute, PropertyInfo canExecute)
        {
            _target = target;
            _execute = execute;
            _canExecute = canExecute;

            // Subscribing only when a property is given keeps Target_PropertyChanged from reading
            // a null _canExecute.
            if (canExecute != null && target is INotifyPropertyChanged)
            {
                ((INotifyPropertyChanged)target).PropertyChanged += Target_PropertyChanged;
            }
        }

        void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == _canExecute.Name && CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        public bool CanExecute(object parameter)
        {
            // With no property the command is always enabled; otherwise the property value must be
            // a bool or the cast throws.
            return _canExecute == null || (bool)_canExecute.GetValue(_target, null);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            try
            {
                object result;
                // Methods with one parameter receive the command parameter; otherwise an empty
                // argument list is passed.
                if (_execute.GetParameters().Length == 1)
                {
                  result = _execute.Invoke(_target, new object[] { parameter });
                }
                else
                {
                  result = _execute.Invoke(_target, new object[] { });
                }

                AfterExecute(result);
            }
            catch (Exception ex) 
            {
                UserVisibleException.ProcessException(ex, _target);
            }

        }

        protected virtual void AfterExecute(object result)
        {
        }

    }

    public class CancelCommand : ReflectionCommand
    {
        public CancelCommand(object target, MethodInfo execute, PropertyInfo canExecute)
            : base(target, execute, canExecute) { }

        protected override void  AfterExecute(object result)
        {
            base.AfterExecute(result);

            // A method returning false vetoes the cancel; void methods give null and non-bool
            // results fall through, so those close the screen.
            if (result is bool && (bool)result == false)
                return;

            IScreenCoordinator coordinator = ScreenCoordinatorLocator.Find(_target);
            // Transactional targets have pending changes rolled back before their screen is
            // closed.
            if (_target is ITransactional)
                TransactionSourceManager.TransactionSource.Rollback();
            coordinator.Close(_target);
        }
    }
}
