/*
 * Marks a provider class, or an assembly for automatic registration. OnlySupport narrows the
 * services the class is filed under, and ReusePolicy defaults to AlwaysCreateNew.
 */
using System;

namespace LorriNo.Core.IoC
{
    public class ServiceProviderAttribute : Attribute
    {
        public Type[] OnlySupport;

        public ReusePolicy ReusePolicy = ReusePolicy.AlwaysCreateNew;

        public ServiceProviderAttribute()
        {
        }

        public ServiceProviderAttribute(ReusePolicy policy)
        {
            ReusePolicy = policy;
        }
    }
}
