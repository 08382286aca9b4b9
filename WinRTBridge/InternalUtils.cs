/*
 * Reflection helpers that collect fields and find methods from TypeInfo's declared members only,
 * walking up base types by hand and stopping before System.Object. GetFields gathers inherited
 * fields first, and GetMethod searches each class before its base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WinRTBridge
{
    static class InternalUtils
    {
        internal static IEnumerable<FieldInfo> GetFields(this TypeInfo typeInfo, bool flattenHierarchy, bool includeStatics)
        {
            var fieldList = new List<FieldInfo>();

            // Base-class fields are added before this type's own: for class B : A, with A
            // declaring a and B declaring b, the result is a then b, and private fields are
            // included because DeclaredFields lists them.
            if (flattenHierarchy)
            {
                var baseType = typeInfo.BaseType;

                if (baseType != null && baseType != typeof (object))
                {
                    fieldList.AddRange(baseType.GetTypeInfo().GetFields(flattenHierarchy, includeStatics));
                }
            }

            fieldList.AddRange(typeInfo.DeclaredFields);

            // Statics are filtered at every level of the recursion, so with includeStatics false
            // no inherited static field remains either.
            if (!includeStatics)
                return fieldList.Where(x => !x.IsStatic);

            return fieldList;
        }

        internal static MethodInfo GetMethod(Type classType, string methodName, bool searchBaseTypes, bool instanceMethod, Type[] methodParamTypes)
        {
            // instanceMethod true keeps only non-static methods, and false keeps only static ones.
            var matchingMethodList =
                 classType.GetTypeInfo().DeclaredMethods
                .Where(method => method.Name == methodName && method.IsStatic != instanceMethod)
                .ToArray();


            // loop through methods
            foreach (var method in matchingMethodList)
            {
                // if method params is null - return first method
                if (methodParamTypes == null)
                    return method;

                // check method name and param list for matches
                var @params = method.GetParameters();

                // if param type list is same length, compare param types
                if (@params.Length == methodParamTypes.Length)
                {
                    bool match = true;

                    // Parameter types must match exactly, with no allowance for derived or
                    // convertible types, and the loop stops at the first mismatch.
                    for (int i = 0; i < @params.Length && match; ++i)
                        match = @params[i].ParameterType == methodParamTypes[i];

                    if (match)
                        return method;
                }
            }

            // Example: with B : A and only A declaring Foo(int), GetMethod(typeof(B), "Foo", true,
            // true, new[] { typeof(int) }) finds nothing on B, moves to A and returns A.Foo; a
            // method declared only on System.Object is never found.
            if (searchBaseTypes)
            {
                classType = classType.GetTypeInfo().BaseType;

                if (classType != null && classType != typeof (object))
                    return GetMethod(classType, methodName, searchBaseTypes, instanceMethod, methodParamTypes);
            }

            return null;
        }
    }
}
