/*
 * Keeps names in the order they were added, paired with an OrdinalIgnoreCase hash set for fast
 * lookup, so enumeration follows insertion order. Add and Remove change both collections together,
 * keeping them in step.
 */
using System;
using System.Collections.Generic;

namespace prinerix.ChestCategories
{
    // Lista de nombres ordenada (ASCII sin distinguir mayúsculas) con búsqueda rápida por nombre.
    // Case-insensitive, insertion-ordered name list with fast lookup.
    sealed class NameSet : IEnumerable<string>
    {
        private readonly List<string> _order = new List<string>();
        private readonly HashSet<string> _lookup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal int Count { get { return _order.Count; } }

        internal bool Add(string name)
        {
            // A name that differs only in case, such as "wood" after "Wood", is rejected, and the
            // first spelling stays in the list.
            if (!_lookup.Add(name)) return false;
            _order.Add(name);
            return true;
        }

        internal bool Remove(string name)
        {
            if (!_lookup.Remove(name)) return false;
            // The stored spelling may differ in case from the argument, so the list is searched
            // case-insensitively.
            _order.RemoveAll(existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase));
            return true;
        }

        internal bool Contains(string name)
        {
            return _lookup.Contains(name);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _order.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
