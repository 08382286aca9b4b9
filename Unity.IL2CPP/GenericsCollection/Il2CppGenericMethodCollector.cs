/*
 * Gathers, once each, the generic methods that records refer to, so that their
 * Il2CppGenericMethod records can be written once for the whole output.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.GenericsCollection
{
    public class Il2CppGenericMethodCollector
    {
        public static readonly Il2CppGenericMethodCollector Instance = new Il2CppGenericMethodCollector();

        private readonly Dictionary<string, MethodReference> _items = new Dictionary<string, MethodReference>();

        public IDictionary<string, MethodReference> Items
        {
            get { return _items; }
        }

        public void Add(MethodReference method)
        {
            _items[Naming.ForGenericMethod(method)] = method;
        }
    }
}
