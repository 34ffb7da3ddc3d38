/*
 * Abstract base for property attributes that each supply a Validator through GetValidator.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class ValidatorAttribute : Attribute
    {
        public abstract Validator GetValidator();
    }
}
