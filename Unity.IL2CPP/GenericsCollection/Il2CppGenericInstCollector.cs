/*
 * Gathers, once each, the generic argument lists that method records refer to, so that their
 * Il2CppGenericInst records can be written once for the whole output.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.GenericsCollection
{
    public class Il2CppGenericInstCollector
    {
        public static readonly Il2CppGenericInstCollector Instance = new Il2CppGenericInstCollector();

        private readonly Dictionary<string, TypeReference[]> _items = new Dictionary<string, TypeReference[]>();

        public IDictionary<string, TypeReference[]> Items
        {
            get { return _items; }
        }

        public void Add(IEnumerable<TypeReference> genericArguments)
        {
            var arguments = genericArguments.ToArray();
            _items[Naming.ForGenericInst(arguments)] = arguments;
        }
    }
}
