/*
 * Wraps one reflected field with delegates that are compiled once from expression trees. Reads and
 * writes go through these delegates rather than through FieldInfo. The constructor builds both
 * delegates and records, through SerializationRemapper, whether the field needs remapping.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace WinRTBridge
{
    internal class FieldWrapper
    {
        internal System.Reflection.FieldInfo field;
        internal Action<object, object> setter;
        internal Func<object, object> getter;
        internal bool needToRemap;

        internal FieldWrapper(System.Reflection.FieldInfo field)
        {
            this.field = field;
            this.needToRemap = SerializationRemapper.ShouldFieldBeRemapped(field);
            this.setter = CreateSetter(field, field.DeclaringType);
            this.getter = CreateGetter(field, field.DeclaringType);
        }

        /// <summary>
        /// Builds (target, value) =&gt; ((classType)target).field = value. A reference-type value
        /// is converted with TypeAs, so a value of the wrong class is stored as null. Any other
        /// field type is unboxed, which throws on null or on a box of a different type.
        /// </summary>
        private static Action<object, object> CreateSetter(FieldInfo field, Type classType)
        {
            ParameterExpression targetExp = Expression.Parameter(typeof(Object), "target");
            UnaryExpression typedTargetExp = Expression.TypeAs(targetExp, classType);
            ParameterExpression valueExp = Expression.Parameter(typeof(Object), "value");
            UnaryExpression valueExpCasted;
            if (field.FieldType.GetTypeInfo().IsClass)
            {
                valueExpCasted = Expression.TypeAs(valueExp, field.FieldType);
            }
            else
            {
                valueExpCasted = Expression.Unbox(valueExp, field.FieldType);
            }
            MemberExpression fieldAccessExp = Expression.Field(typedTargetExp, field);
            BinaryExpression assignExp = Expression.Assign(fieldAccessExp, valueExpCasted);

            var setter = Expression.Lambda<Action<object, object>>(assignExp, targetExp, valueExp).Compile();

            return setter;
        }

        private static Func<object, object> CreateGetter(FieldInfo field, Type classType)
        {
            ParameterExpression targetExp = Expression.Parameter(typeof(Object), "target");
            UnaryExpression typedTargetExp = Expression.TypeAs(targetExp, classType);
            MemberExpression fieldAccessExp = Expression.Field(typedTargetExp, field);
            // Convert to object boxes value-type fields, so each read of such a field returns a
            // new box.
            Func<object, object> getter = Expression.Lambda<Func<object, object>>(Expression.Convert(fieldAccessExp, typeof(Object)), targetExp).Compile();

            return getter;
        }

        internal System.Object GetValue(System.Object parent)
        {
            return this.getter(parent);
        }

        internal void SetValue(System.Object parent, System.Object value)
        {
            this.setter(parent, value);
        }

        internal System.Type FieldType
        {
            get { return field.FieldType; }
        }

        public string Name
        {
            get { return field.Name; }
        }

        public string GetFieldTypeName()
        {
            return Serialization.GetFieldTypeName(field);
        }

        public override string ToString()
        {
            return field.ToString();
        }
    }
}
