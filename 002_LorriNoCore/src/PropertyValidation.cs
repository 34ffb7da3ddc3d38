using System.Reflection;
using LorriNo.Core.DataAccess;

namespace LorriNo.Core
{
    /// <summary>
    /// Combines the ValidatorAttribute checks placed on a property.
    /// </summary>
    public static class PropertyValidation
    {
        /// <summary>
        /// Returns the first error message of the property's validators, or null when it has none.
        /// </summary>
        public static Validator GetValidator(PropertyInfo property)
        {
            Validator result = null;
            foreach (ValidatorAttribute attribute in property.GetCustomAttributes(typeof(ValidatorAttribute), true))
            {
                Validator previous = result, next = attribute.GetValidator();
                result = previous == null ? next : (obj, value) => previous(obj, value) ?? next(obj, value);
            }
            return result;
        }
    }
}
