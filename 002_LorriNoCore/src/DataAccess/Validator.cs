/*
 * Validator takes an object and a candidate value and returns a message string.
 */
namespace LorriNo.Core.DataAccess
{
    public delegate string Validator(object currentObject, object currentValue);
}
