/*
 * Holds a list item type plus OwnerIdField and ListOrder strings, all given to the constructor and
 * read-only afterwards. It derives from PropertyDataAttribute.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    public class SavedListAttribute : PropertyDataAttribute
    {
        public readonly Type ListItemType;
        public readonly string OwnerIdField;
        public readonly string ListOrder;

        public SavedListAttribute(Type listItemType, string ownerIdField, string listOrder)
        {
            this.ListItemType = listItemType;
            this.OwnerIdField = ownerIdField;
            this.ListOrder = listOrder;
        }
    }
}
