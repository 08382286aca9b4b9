/*
 * The runtime generic context of a method: the entries shared code looks up at run time, each
 * naming what it needs (a class, static data, a type, an array class or a method) and the type or
 * method it needs it for.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.GenericSharing
{
    public enum RuntimeGenericContextInfo
    {
        Class,
        Static,
        Type,
        Array,
        Method
    }

    public class GenericSharingData
    {
        private readonly List<RuntimeGenericData> _runtimeGenericDatas;

        public GenericSharingData(List<RuntimeGenericData> runtimeGenericDatas)
        {
            _runtimeGenericDatas = runtimeGenericDatas;
        }

        public IList<RuntimeGenericData> RuntimeGenericDatas
        {
            get { return _runtimeGenericDatas; }
        }
    }

    public abstract class RuntimeGenericData
    {
        public readonly RuntimeGenericContextInfo InfoType;

        protected RuntimeGenericData(RuntimeGenericContextInfo infoType)
        {
            InfoType = infoType;
        }
    }

    public class RuntimeGenericInflatedTypeData : RuntimeGenericData
    {
        public readonly TypeReference Data;

        public RuntimeGenericInflatedTypeData(RuntimeGenericContextInfo infoType, TypeReference data) : base(infoType)
        {
            Data = data;
        }
    }

    public class RuntimeGenericMethodData : RuntimeGenericData
    {
        public readonly MethodReference Data;

        public RuntimeGenericMethodData(RuntimeGenericContextInfo infoType, MethodReference data) : base(infoType)
        {
            Data = data;
        }
    }
}
