/*
 * Validates a form on demand. ValidateWithUi walks the visual tree below the frame depth first and
 * collects each binding whose data flows back to its source. It runs AutoValidationRule on the
 * value the target currently shows, then marks or clears that binding's error. The messages of all
 * failures go into one message box, and the first failing field in tree order gets the focus.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// Hosts a form and checks its two-way bindings with AutoValidationRule: the binding's
    /// converter, the property type's converter and the property's ValidatorAttributes.
    /// </summary>
    public class ValidationFrame : ContentControl
    {
        /// <summary>
        /// Marks every binding that fails, shows the messages over the owner, focuses the first bad
        /// field and returns false; true when every binding is valid.
        /// </summary>
        public bool ValidateWithUi(Window owner)
        {
            StringBuilder messages = new StringBuilder();
            UIElement firstBad = null;
            foreach (BindingExpression expression in FindTwoWayBindings(this))
            {
                // Every binding is checked, not only up to the first failure, so each bad field
                // gets its error mark in one pass.
                AutoValidationRule rule = new AutoValidationRule(expression.ParentBinding, expression);
                object value = expression.Target.GetValue(expression.TargetProperty);
                ValidationResult result = rule.Validate(value, CultureInfo.CurrentCulture);
                if (result.IsValid)
                {
                    // Removes a mark left by an earlier call once the field has been corrected.
                    Validation.ClearInvalid(expression);
                    continue;
                }
                Validation.MarkInvalid(expression, new ValidationError(rule, expression, result.ErrorContent, null));
                // An ErrorContent that isn't a string adds an empty line.
                messages.AppendLine(result.ErrorContent as string);
                if (firstBad == null)
                    firstBad = expression.Target as UIElement;
            }
            if (firstBad == null)
                return true;
            // With no owner, the message box has no caption.
            MessageBox.Show(owner, messages.ToString(), owner == null ? null : owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            firstBad.Focus();
            return false;
        }

        /// <summary>
        /// Depth first, with a child's whole subtree before its next sibling. Only locally set
        /// values of the frame's descendants are examined, not the frame's own properties.
        /// </summary>
        private static IEnumerable<BindingExpression> FindTwoWayBindings(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                LocalValueEnumerator values = child.GetLocalValueEnumerator();
                while (values.MoveNext())
                {
                    BindingExpression expression = BindingOperations.GetBindingExpression(child, values.Current.Property);
                    if (expression != null && IsTwoWay(expression))
                        yield return expression;
                }
                foreach (BindingExpression expression in FindTwoWayBindings(child))
                    yield return expression;
            }
        }

        private static bool IsTwoWay(BindingExpression expression)
        {
            BindingMode mode = expression.ParentBinding.Mode;
            // Default falls back to the target property's metadata: a TextBox's Text binds two-way
            // by default, so a plain Binding on it counts.
            if (mode == BindingMode.Default)
            {
                FrameworkPropertyMetadata metadata = expression.TargetProperty.GetMetadata(expression.Target) as FrameworkPropertyMetadata;
                return metadata != null && metadata.BindsTwoWayByDefault;
            }
            return mode == BindingMode.TwoWay || mode == BindingMode.OneWayToSource;
        }
    }
}
