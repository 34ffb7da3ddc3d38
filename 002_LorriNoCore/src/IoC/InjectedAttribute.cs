/*
 * Marks the constructor Container should use, or a property or field it should fill.
 */
using System;

namespace LorriNo.Core.IoC
{
    public class InjectedAttribute : Attribute
    {
        public InjectedAttribute()
        {
        }
    }
}
