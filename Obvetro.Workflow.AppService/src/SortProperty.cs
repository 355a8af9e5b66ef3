using System;
using System.Collections.Generic;
using System.Reflection;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// One property of a sort order. BindSortProperties resolves the name against a type, so the
    /// comparer can read the value through Get (a property getter) or Field.
    /// </summary>
    public class SortProperty
    {
        private readonly string _name;

        /// <summary>
        /// Creates a sort on the named property or field.
        /// </summary>
        public SortProperty(string field, bool descending)
        {
            this._name = field.Trim();
            this.Descending = descending;
        }

        /// <summary>
        /// Whether the order is reversed.
        /// </summary>
        public bool Descending { get; private set; }

        /// <summary>
        /// The type of the bound property or field.
        /// </summary>
        public Type ValueType { get; private set; }

        /// <summary>
        /// The getter of the bound property, or null when a field is bound.
        /// </summary>
        public MethodInfo Get { get; private set; }

        /// <summary>
        /// The bound field, or null when a property is bound.
        /// </summary>
        public FieldInfo Field { get; private set; }

        /// <summary>
        /// Whether ValueType is a Nullable&lt;T&gt;.
        /// </summary>
        public bool IsNullable { get; private set; }

        /// <summary>
        /// Parses a comma-separated list of "Name [ASC|DESC]", e.g. "Iteration DESC, Ordinal".
        /// Null or empty text gives no properties.
        /// </summary>
        public static SortProperty[] ParseOrderBy(string orderBy)
        {
            var properties = new List<SortProperty>();
            foreach (string part in (orderBy ?? string.Empty).Split(','))
            {
                string[] words = part.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                    properties.Add(new SortProperty(words[0], words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)));
            }
            return properties.ToArray();
        }

        /// <summary>
        /// Binds each sort property to the instance property (public or not) of that name on
        /// <paramref name="type"/>, or else to the field; throws when neither exists.
        /// </summary>
        public static void BindSortProperties(SortProperty[] sortProperties, Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (SortProperty sortProperty in sortProperties)
            {
                PropertyInfo property = type.GetProperty(sortProperty._name, flags);
                sortProperty.Get = property != null ? property.GetGetMethod(true) : null;
                sortProperty.Field = property != null ? null : type.GetField(sortProperty._name, flags);
                if (sortProperty.Get == null && sortProperty.Field == null)
                    throw new ArgumentException("No readable property or field '" + sortProperty._name + "' on " + type.FullName);

                sortProperty.ValueType = property != null ? property.PropertyType : sortProperty.Field.FieldType;
                sortProperty.IsNullable = sortProperty.ValueType.IsGenericType && sortProperty.ValueType.GetGenericTypeDefinition() == typeof(Nullable<>);
            }
        }
    }
}
