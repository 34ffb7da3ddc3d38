using System;

namespace LorriNo.Wpf.IoC
{
    /// <summary>
    /// Marks a class whose static RoutedCommand fields CommandTargetPlugin binds to the instance
    /// methods named &lt;Field&gt;Execute and &lt;Field&gt;CanExecute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandTargetAttribute : Attribute
    {
    }
}
