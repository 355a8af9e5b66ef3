namespace Obvetro.Workflow.AppService
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;

    /// <summary>
    /// Dynamically compiles a comparer for instances of a given type in order 
    /// to access the objects faster. Wraps already defined comparers in a 
    /// transparent way.
    /// </summary>
    /// <typeparam name="T">The type of the objects to compare.</typeparam>
    public sealed class DynamicComparer<T> : IComparer<T>
    {
        private DynamicMethod method;
        private CompareMethodInvoker comparer;

        private delegate int CompareMethodInvoker(T x, T y);

        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="DynamicComparer&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="orderBy">String of comma-separated sort properties.
        /// </param>
        public DynamicComparer(string orderBy)
        {
            this.Initialize(orderBy);
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="DynamicComparer&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="sortProperties">Sort properties.</param>
        public DynamicComparer(params SortProperty[] sortProperties)
        {
            this.Initialize(sortProperties);
        }

        /// <summary>
        /// Generates the comparer to compare instances by the given sort 
        /// properties.
        /// </summary>
        /// <param name="orderBy">String of comma-separated sort property.</param>
        public void Initialize(string orderBy)
        {
            this.Initialize(SortProperty.ParseOrderBy(orderBy));
        }

        /// <summary>
        /// Generates the comparer to compare instances by the given sort 
        /// properties.
        /// </summary>
        /// <param name="sortProperties">Sort properties.</param>
        public void Initialize(SortProperty[] sortProperties)
        {
            // The emitted IL reads ValueType, Get and Field of each property, so binding against T
            // must come first.
            SortProperty.BindSortProperties(sortProperties, typeof(T));
            this.method = this.CreateDynamicCompareMethod(sortProperties);
            // Built once here, so each Compare call is a plain delegate invocation without
            // reflection.
            this.comparer = (CompareMethodInvoker)
                this.method.CreateDelegate(typeof(CompareMethodInvoker));
        }

        /// <summary>
        /// Compares two instances of <typeparam name="T" />.
        /// </summary>
        /// <param name="x">The first instance.</param>
        /// <param name="y">The second instance.</param>
        /// <returns>Returns a value less than zero if x is less than y, zero 
        /// if x is equal to y, and a value greater than zero if x is greater 
        /// than y.</returns>
        public int Compare(T x, T y)
        {
            // Nulls sort first: [b, null, a] ascending gives [null, a, b]. Descending properties
            // do not affect this placement.
            if (x != null)
            {
                if (y != null)
                    return this.comparer(x, y);

                return 1; // x is not null, y is null: x > y
            }

            if (y != null)
                return -1; // x is null, y is not null: x < y
            
            return 0; // both x and y are null: x == y
        }

        /// <summary>
        /// Owning the method by T lets the IL read T's non-public fields and getters. The generated
        /// method never receives null, because Compare screens nulls first.
        /// </summary>
        private DynamicMethod CreateDynamicCompareMethod(SortProperty[] sortProperties)
        {
            // create a new method to compare two instances of type T
            // member accessibility: assembly
            // member type: static (shared)
            // return type: int
            // parameters: x and y (instances of type T)
            DynamicMethod method = new DynamicMethod(
                "DynamicCompare",
                MethodAttributes.Static | MethodAttributes.Family |
                    MethodAttributes.FamANDAssem,
                CallingConventions.Standard,
                typeof(int),
                new Type[] { typeof(T), typeof(T) }, typeof(T), false);
            // Zeroing locals is unnecessary: each local is always stored (Stloc) before its
            // address is loaded.
            method.InitLocals = false;

            // Holds one local per value type, reused by later properties of that type. The earlier
            // value has already been consumed by its CompareTo call.
            var declaredLocals = new Dictionary<Type, LocalBuilder>();
            ILGenerator generator = method.GetILGenerator();

            // generate IL to compare by each property until two properties are
            // not equal, or all the properties are compared

            if (sortProperties.Length > 0)
            {
                // The first non-zero property result jumps here and stays on the stack as the
                // return value.
                Label returnLabel = generator.DefineLabel();

                // Counts down so that the last property skips the Dup/branch/Pop sequence and
                // falls through to Ret with its result.
                int remaining = sortProperties.Length;
                foreach (SortProperty sortProperty in sortProperties)
                {
                    Type type = sortProperty.ValueType;
                    // Reference values are ordered by Comparer<>.Default, which places null first.
                    Type defaultComparerType = type.IsValueType ? null : typeof(Comparer<>).MakeGenericType(type);
                    if (defaultComparerType != null)
                        generator.EmitCall(OpCodes.Call, defaultComparerType.GetProperty("Default").GetGetMethod(), null);

                    // load the values of the @object being compared onto the stack
                    generator.Emit(OpCodes.Ldarg_0); // load object x onto the stack
                    if (sortProperty.Get != null)
                        generator.EmitCall(OpCodes.Callvirt, sortProperty.Get, null); // load the "get" value onto the stack
                    else
                        generator.Emit(OpCodes.Ldfld, sortProperty.Field); // load the field value onto the stack

                    // An enum's CompareTo is inherited from System.Enum and takes an object, so
                    // x's value is boxed to act as the receiver.
                    if (type.IsEnum)
                        generator.Emit(OpCodes.Box, type); // box the enum (special "type" argument)
                    else if (type.IsValueType && ! sortProperty.IsNullable)
                    {
                        // declare a local variable for the value type (and reuse it)

                        LocalBuilder localValueType;
                        if (! declaredLocals.TryGetValue(type, out localValueType))
                        {
                            localValueType = generator.DeclareLocal(type);
                            declaredLocals.Add(type, localValueType);
                        }

                        // A non-nullable struct receiver is passed by address, so x's value is
                        // stored in a local and its address is loaded. Nullable values skip this
                        // because Nullable.Compare takes both values directly.
                        int localIndex = localValueType.LocalIndex;
                        generator.Emit(OpCodes.Stloc, localIndex); // store object x in local variable
                        generator.Emit(OpCodes.Ldloca_S, localIndex); // load the address of the value of the local var
                    }

                    // load the values of the other object
                    generator.Emit(OpCodes.Ldarg_1); // load object y onto the stack
                    // y's value is only an argument, so it stays on the stack by value.
                    if (sortProperty.Get != null)
                        generator.EmitCall(OpCodes.Callvirt, sortProperty.Get, null); // load the "get" value onto the stack
                    else
                        generator.Emit(OpCodes.Ldfld, sortProperty.Field); // load the field value onto the stack

                    // The enum overload's parameter is object, so y's value is boxed too.
                    if (type.IsEnum)
                        generator.Emit(OpCodes.Box, type); // box the enum (special "type" argument)

                    // Call the value.CompareTo method with the value of the other property.
                    // Compare methods are called for all value types (as per best practices)
                    // All other types are either cast to IComparable if they can be implicitly cast,
                    // or if not, they will still try IComparable, causing InvalidCastException.
                    if (sortProperty.IsNullable)
                    {
                        // if type is Nullable<T>, use Nullable.Compare<T> (which takes two Nullable<T> values)
                        MethodInfo nullableComparison = typeof(Nullable).GetMethod("Compare");
                        // Uses the underlying type. For example, int? becomes
                        // Nullable.Compare<int>, which orders null before any value.
                        nullableComparison = nullableComparison.MakeGenericMethod(
                            new Type[] { type.GetGenericArguments()[0] });
                        generator.EmitCall(OpCodes.Call, nullableComparison, null);
                    }
                    else if (defaultComparerType != null)
                        generator.EmitCall(OpCodes.Callvirt, defaultComparerType.GetMethod("Compare", new Type[] { type, type }), null);
                    else
                    {
                        // Expects an overload taking the property's own type, e.g.
                        // int.CompareTo(int).
                        MethodInfo compareTo = type.GetMethod("CompareTo", new Type[] { type });
                        generator.EmitCall(OpCodes.Callvirt, compareTo, null);
                    }

                    // if we are not looking for an ascending comparison, negate the result
                    if (sortProperty.Descending)
                        generator.Emit(OpCodes.Neg); // negate the result of the compare value

                    // if the value was not equal to zero, this whole function should
                    // return the value. Otherwise, emit IL to leave it on the stack
                    // and continue comparing, just in case next value is not equal to zero
                    if (--remaining > 0)
                    {
                        // With "Name, Age", differing names return the Name result at once and Age
                        // is never read. Equal names pop the 0 and go on to Age.
                        generator.Emit(OpCodes.Dup); // copy the compareTo result on the stack
                        generator.Emit(OpCodes.Brtrue_S, returnLabel); // branch to the end if != 0
                        generator.Emit(OpCodes.Pop); // remove the value from the stack
                    }
                }
                generator.MarkLabel(returnLabel);
            }
            else
            {
                // With no sort properties, T's own CompareTo(T) decides the order.
                generator.Emit(OpCodes.Ldarg_0); // load object x onto the stack
                generator.Emit(OpCodes.Ldarg_1); // load object y onto the stack
                MethodInfo compareTo = typeof(T).GetMethod("CompareTo",
                    new Type[] { typeof(T) });
                generator.EmitCall(OpCodes.Callvirt, compareTo, null);
            }
            generator.Emit(OpCodes.Ret);

            return method;
        }
    }
}
