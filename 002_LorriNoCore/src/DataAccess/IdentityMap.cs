/*
 * Remembers loaded objects by type and id through weak references. A later lookup can return the
 * same instance while something else still holds it, but the map itself doesn't keep it alive. A
 * lookup that finds a collected target removes that entry and reports a miss. Cleanup sweeps every
 * such entry at once.
 */
using System;
using System.Collections.Generic;

namespace LorriNo.Core.DataAccess
{
    internal class IdentityMap
    {
        private Dictionary<KeyPair, WeakReference> _loadedObjects = new Dictionary<KeyPair, WeakReference>();

        public void Add(Type type, object id, object obj)
        {
            // Add throws if the key is already present, even when that entry's target has been
            // collected.
            _loadedObjects.Add(new KeyPair(type, id), new WeakReference(obj));
        }

        public bool TryGetObject<T>(Type type, object id, out T obj)
        {
            object objec;
            bool ret = TryGetObject(type, id, out objec);
            obj = (T)objec;
            return ret;
        }

        public bool TryGetObject(Type type, object id, out object obj)
        {
            KeyPair keyPair = new KeyPair(type, id);

            WeakReference weakReference;

            if (_loadedObjects.TryGetValue(keyPair, out weakReference))
            {
                obj = weakReference.Target;

                if (obj == null)
                {
                    _loadedObjects.Remove(keyPair);
                    return false;
                }
                return true;
            }

            obj = null;
            return false;
        }

        public void Remove(Type type, object id)
        {
            _loadedObjects.Remove(new KeyPair(type, id));
        }

        public void Cleanup()
        {
            // Dead keys are gathered first and removed after the loop, so the dictionary is not
            // changed while it is being enumerated.
            List<KeyPair> toRemove =  new List<KeyPair>();

            foreach (KeyValuePair<KeyPair, WeakReference> pair in _loadedObjects)
            {
                if (pair.Value.Target == null) toRemove.Add(pair.Key);
            }

            foreach (KeyPair pair in toRemove)
            {
                _loadedObjects.Remove(pair);
            }
        }


        /// <summary>
        /// Ids compare with Equals, so a boxed int 5 and a boxed long 5 are different keys. A null
        /// Id throws in GetHashCode.
        /// </summary>
        private class KeyPair
        {
            public readonly Type Type;
            public readonly object Id;
            public KeyPair(Type type, object id)
            {
                this.Type = type;
                this.Id = id;
            }

            public override bool Equals(object obj)
            {
                KeyPair pair = obj as KeyPair;

                if (pair == null) return false;

                return Type.Equals(pair.Type) && Id.Equals(pair.Id);
            }

            public override int GetHashCode()
            {
                return Type.GetHashCode() ^ Id.GetHashCode();
            }

            public override string ToString()
            {
                return Type.ToString() + "," + Id.ToString();
            }
        }
    }
}
