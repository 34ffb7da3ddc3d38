/*
 * Holds a read-only FieldName that is set once through the constructor.
 */
namespace LorriNo.Core.DataAccess
{
    public class SavedReferenceAttribute : PropertyDataAttribute
    {
        public readonly string FieldName;

        public SavedReferenceAttribute(string fieldName)
        {
            FieldName = fieldName;
        }
    }
}
