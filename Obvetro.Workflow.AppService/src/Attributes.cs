using System;
using System.Reflection;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Marks how a member is exposed by the web services: a name, a kind of node, or ignored.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class WebServiceExposeAttribute : Attribute
    {
        public string Name { get; set; }
        public WSAttrType AttrType { get; set; }

        public WebServiceExposeAttribute(WSAttrType attrType)
        {
            AttrType = attrType;
        }

        public WebServiceExposeAttribute(string name)
        {
            Name = name;
        }

        public WebServiceExposeAttribute(string name, WSAttrType attrType)
        {
            Name = name;
            AttrType = attrType;
        }
    }

    /// <summary>
    /// Marks a property that reports and rules can use, under its display name. ChildObj names
    /// the child object that the property leads to, if any.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class ReportAttribute : Attribute
    {
        public string Name { get; set; }
        public int Order { get; set; }
        public string ChildObj { get; set; }

        public ReportAttribute(string name)
        {
            Name = name;
        }

        public ReportAttribute(string name, int order)
        {
            Name = name;
            Order = order;
        }
    }

    /// <summary>
    /// The database column (or, on a class, the column prefix) behind a member.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class DBColumnAttribute : Attribute
    {
        public string DBColName { get; set; }

        public DBColumnAttribute(string dbColName)
        {
            DBColName = dbColName;
        }
    }

    /// <summary>
    /// The key of the metadata element that stores a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class MetaDataAttribute : Attribute
    {
        public string MetaDataElementKey { get; set; }

        public MetaDataAttribute(string metaDataElementKey)
        {
            MetaDataElementKey = metaDataElementKey;
        }
    }

    /// <summary>
    /// The text that an enum member stands for; read with StringEnum.GetStringValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class StringValueAttribute : Attribute
    {
        public string Value { get; set; }

        public StringValueAttribute(string value)
        {
            Value = value;
        }
    }

    public static class StringEnum
    {
        /// <summary>
        /// Returns the StringValue of an enum member, or null when it has none.
        /// </summary>
        public static string GetStringValue(Enum value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());
            StringValueAttribute[] attrs = fi == null ? null : (StringValueAttribute[])fi.GetCustomAttributes(typeof(StringValueAttribute), false);
            return attrs != null && attrs.Length > 0 ? attrs[0].Value : null;
        }
    }
}
