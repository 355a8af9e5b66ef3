/*
 * Copies loosely typed name and value pairs onto an object's public properties by reflection. Each
 * name is matched to a property, and the value is converted for string and int properties, and for
 * enum properties in the dictionary form. Names with no matching property are skipped without
 * error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelreTix.Service.Contracts
{
    public static class FieldMapper
    {
        /// <summary>
        /// Values for Int32 properties go through int.Parse, so non-numeric text throws
        /// FormatException. Any other non-string property type receives the raw string, and
        /// SetValue throws ArgumentException if it cannot take it.
        /// </summary>
        public static void MapFieldsToObject(List<Field> fields, object obj)
        {
            Type type = obj.GetType();

            fields.ForEach(field =>
            {
                // GetProperty matches the name case-sensitively among public properties.
                PropertyInfo prop = type.GetProperty(field.Name);

                if (prop != null)
                {
                    Type propType = prop.PropertyType;
                    object fieldValue = field.Value;

                    switch (propType.Name)
                    {
                        case "String":
                            fieldValue = fieldValue.ToString();
                            break;
                        case "Int32":
                            fieldValue = int.Parse(fieldValue.ToString());
                            break;
                    }
                    prop.SetValue(obj, fieldValue, null);
                }
            });
        }

        public static void MapFieldsToObject(Dictionary<string, object> fields, object obj)
        {
            Type type = obj.GetType();

            foreach (string key in fields.Keys)
            {
                PropertyInfo prop = type.GetProperty(key);

                if (prop != null)
                {
                    Type propType = prop.PropertyType;
                    object fieldValue = fields[key];

                    switch (propType.Name)
                    {
                        case "String":
                            fieldValue = fieldValue.ToString();
                            break;
                        // Unlike the list form, bad numeric text here becomes 0 through TryParse
                        // instead of throwing: "12" gives 12 and "abc" gives 0.
                        case "Int32":
                            int fieldVal = 0;
                            int.TryParse(fieldValue.ToString(), out fieldVal);
                            fieldValue = fieldVal;
                            break;
                    }

                    // Enum.Parse accepts a member name or a numeric string and throws
                    // ArgumentException for anything else.
                    if (propType.IsEnum)
                    {
                        fieldValue = Enum.Parse(propType, fieldValue.ToString());
                    }

                    prop.SetValue(obj, fieldValue, null);
                }
            }
        }
    }
}
