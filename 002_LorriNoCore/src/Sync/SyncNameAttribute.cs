/*
 * Tags a member with a sync name; Role defaults to Property, and NullKey defaults to boxed int 0.
 */
using System;

namespace LorriNo.Core.Sync
{
    public class SyncNameAttribute : Attribute
    {
        public SyncRole Role;
        public string Name;
        public Type LinkTarget;
        public string DisplayValueProperty;
        public Type Serializer;
        public object NullKey = 0;

        public SyncNameAttribute(string name)
        {
            this.Name = name;
        }
    }
}
