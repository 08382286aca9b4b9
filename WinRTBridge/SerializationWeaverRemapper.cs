/*
 * Supplies replacement instances for engine objects through a native lookup, and reports whether
 * serialization callbacks may run.
 */
using System;
using BridgeInterface;
using UnityEngine;

namespace WinRTBridge
{
    class SerializationWeaverRemapper : IPPtrRemapper
    {
        SerializationWeaverRemapper_GetScriptingWrapper remapper;

        /// <summary>
        /// Starts false; CanExecuteSerializationCallbacks returns it as is.
        /// </summary>
        internal bool canExecuteSerializationCallbacks = false;

        public SerializationWeaverRemapper(SerializationWeaverRemapper_GetScriptingWrapper serializationRemapper_Remapper)
        {
            remapper = serializationRemapper_Remapper;
        }

        /// <summary>
        /// Null and non-engine-object values map to null.
        /// </summary>
        public object GetNewInstanceToReplaceOldInstance(object value)
        {
            var target = value as UnityEngine.Object;
            if (target != null)
                return GCHandledObjects.GCHandleToObject(remapper(target.m_InstanceID));
            return null;
        }

		public bool CanExecuteSerializationCallbacks()
		{
			return canExecuteSerializationCallbacks;
		}
    }
}
