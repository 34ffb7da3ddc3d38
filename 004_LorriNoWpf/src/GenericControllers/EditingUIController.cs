using System;
using System.Collections.Generic;
using System.Windows;
using LorriNo.Core.IoC;
using LorriNo.Wpf.UIInterfaces;

namespace LorriNo.Wpf.GenericControllers
{
    /// <summary>
    /// Edits an object with the IObjectEditor&lt;T&gt; the container has for its type, or for a
    /// base type (the data layer's proxies derive from the class they load).
    /// </summary>
    public class EditingUIController : IEditingUIController
    {
        private readonly Container _container;

        public EditingUIController(Container container)
        {
            _container = container;
        }

        public bool EditObject(Window owner, object obj)
        {
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                IList<object> editors = _container.ActivateAll(typeof(IObjectEditor<>).MakeGenericType(type));
                if (editors.Count == 0)
                    continue;
                IObjectEditorBase editor = (IObjectEditorBase)editors[0];
                editor.EditedObject = obj;
                return editor.ShowDialog(owner);
            }
            throw new Exception("No editor for " + obj.GetType().FullName);
        }
    }
}
