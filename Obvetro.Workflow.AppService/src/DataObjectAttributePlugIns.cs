// Data-object attribute plug-ins (list and text attribute objects that a running request keeps per
// instance and thread) belong to another product line and are not part of this product. The
// !LLIST, !LATTVALINLIST, !TLIST, !TATTVALINLIST and !TTEXT prefill commands in TaskEngine.DbQueriesAndPrefills.cs
// (SetPrefillValues) read them through the registries below. Nothing in this product registers such
// plug-ins, so the registries stay empty and those branches are never taken.
using System;
using System.Collections.Concurrent;

namespace Obvetro.Workflow.IPlugIn.ITask.DataObjectAttribute.Attributes
{
    /// <summary>
    /// An attribute object of a data-object attribute plug-in.
    /// </summary>
    public abstract class AttributeBase
    {
        public string Name { get; set; }

        /// <summary>
        /// The list attribute this attribute refers to: a list refers to itself, others to none.
        /// </summary>
        public virtual ListAttribute GetReference()
        {
            return this as ListAttribute;
        }
    }

    public class ListItem
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A choice list; its text is the selected item's text.
    /// </summary>
    public class ListAttribute : AttributeBase
    {
        public ListItem SelectedItem { get; set; }

        public override string ToString()
        {
            return SelectedItem != null ? SelectedItem.Text : null;
        }
    }

    /// <summary>
    /// A free-text attribute.
    /// </summary>
    public class Text : AttributeBase
    {
        public string Value { get; set; }

        public override string ToString()
        {
            return Value;
        }
    }
}

namespace Obvetro.Workflow.AppService
{
    using Obvetro.Workflow.IPlugIn.ITask.DataObjectAttribute.Attributes;

    /// <summary>
    /// Names of the registered list and text attribute plug-ins.
    /// </summary>
    public static class InstanceUtil
    {
        public static readonly ConcurrentDictionary<string, Type> lists = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        public static readonly ConcurrentDictionary<string, Type> texts = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The attribute objects of running requests, by instance, thread and attribute name.
    /// </summary>
    public static class DataObjectAttributePlugInRegister
    {
        private static readonly ConcurrentDictionary<string, AttributeBase> _objects = new ConcurrentDictionary<string, AttributeBase>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string instance_sid, string thread_sid, string name)
        {
            return instance_sid + "|" + thread_sid + "|" + name;
        }

        public static void register(string instance_sid, string thread_sid, string name, AttributeBase attribute)
        {
            _objects[Key(instance_sid, thread_sid, name)] = attribute;
        }

        /// <summary>
        /// read applied to the attribute object registered for the request, or null when none is.
        /// </summary>
        public static object getValuesFromObject(string instance_sid, string thread_sid, string name, Func<AttributeBase, object> read)
        {
            AttributeBase attribute;
            return _objects.TryGetValue(Key(instance_sid, thread_sid, name), out attribute) ? read(attribute) : null;
        }
    }
}
