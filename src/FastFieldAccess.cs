using System;
using System.Reflection;
using System.Reflection.Emit;

namespace MeldaDex
{
    /// <summary>
    /// Builds field accessors from emitted IL, so each read or write skips per-call FieldInfo
    /// reflection. Every factory returns null when the field is null or emission fails, so callers
    /// must null-check the delegate. A setter taking a struct instance by value would only change
    /// its own copy, so none is built for one.
    /// </summary>
    internal static class FastFieldAccess
    {
        internal static Func<TInstance, TField> CreateGetter<TInstance, TField>(FieldInfo field)
        {
            if (field == null) return null;
            try
            {
                // Using the declaring type as owner, with skipVisibility true, lets the emitted IL
                // load private fields.
                DynamicMethod dm = new DynamicMethod("Get_" + field.DeclaringType.Name + "_" + field.Name, typeof(TField), new Type[] { typeof(TInstance) }, field.DeclaringType, true);
                ILGenerator il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // When TInstance is object, the reference is cast to the declaring type (a boxed
                // struct is unboxed to its address) before ldfld. An instance of the wrong type then
                // throws InvalidCastException when the delegate is called, not when it is built.
                if (typeof(TInstance) == typeof(object))
                {
                    il.Emit(field.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, field.DeclaringType);
                }
                il.Emit(OpCodes.Ldfld, field);
                il.Emit(OpCodes.Ret);
                return (Func<TInstance, TField>)dm.CreateDelegate(typeof(Func<TInstance, TField>));
            }
            catch
            {
                return null;
            }
        }

        internal static Action<TInstance, TField> CreateSetter<TInstance, TField>(FieldInfo field)
        {
            if (field == null || typeof(TInstance).IsValueType) return null;
            try
            {
                DynamicMethod dm = new DynamicMethod("Set_" + field.DeclaringType.Name + "_" + field.Name, typeof(void), new Type[] { typeof(TInstance), typeof(TField) }, field.DeclaringType, true);
                ILGenerator il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // Same cast rule as the getter, so a boxed struct is changed in its box. The value
                // argument is loaded after the instance because stfld expects the instance first,
                // then the value.
                if (typeof(TInstance) == typeof(object))
                {
                    il.Emit(field.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, field.DeclaringType);
                }
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Stfld, field);
                il.Emit(OpCodes.Ret);
                return (Action<TInstance, TField>)dm.CreateDelegate(typeof(Action<TInstance, TField>));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Static fields take no instance argument, so there is no cast step.
        /// </summary>
        internal static Func<TField> CreateStaticGetter<TField>(FieldInfo field)
        {
            if (field == null) return null;
            try
            {
                DynamicMethod dm = new DynamicMethod("GetStatic_" + field.DeclaringType.Name + "_" + field.Name, typeof(TField), Type.EmptyTypes, field.DeclaringType, true);
                ILGenerator il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldsfld, field);
                il.Emit(OpCodes.Ret);
                return (Func<TField>)dm.CreateDelegate(typeof(Func<TField>));
            }
            catch
            {
                return null;
            }
        }

        internal static Action<TField> CreateStaticSetter<TField>(FieldInfo field)
        {
            if (field == null) return null;
            try
            {
                DynamicMethod dm = new DynamicMethod("SetStatic_" + field.DeclaringType.Name + "_" + field.Name, typeof(void), new Type[] { typeof(TField) }, field.DeclaringType, true);
                ILGenerator il = dm.GetILGenerator();
                // Argument 0 is the new value, since there is no instance.
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Stsfld, field);
                il.Emit(OpCodes.Ret);
                return (Action<TField>)dm.CreateDelegate(typeof(Action<TField>));
            }
            catch
            {
                return null;
            }
        }
    }
}
