/*
 * The generic arguments in force: those of a generic instance type and those of a generic
 * instance method, either of which may be null.
 */
using Mono.Cecil;

namespace Unity.IL2CPP.GenericsCollection
{
    public class GenericContext
    {
        private readonly GenericInstanceType _type;
        private readonly GenericInstanceMethod _method;

        public GenericContext(GenericInstanceType type, GenericInstanceMethod method)
        {
            _type = type;
            _method = method;
        }

        public GenericInstanceType Type
        {
            get { return _type; }
        }

        public GenericInstanceMethod Method
        {
            get { return _method; }
        }
    }
}
