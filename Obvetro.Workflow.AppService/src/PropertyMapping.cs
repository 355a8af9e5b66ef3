using System;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// A pair of a property and its field mapping (used by
    /// QueryGenerator.MapDataToObjects).
    /// </summary>
    internal sealed class PropertyMapping<TPropInfo, TMapping>
    {
        public PropertyMapping(TPropInfo propInfo, TMapping mapping)
        {
            PropInfo = propInfo;
            Mapping = mapping;
        }

        /// <summary>
        /// The first item: the property.
        /// </summary>
        public TPropInfo PropInfo { get; }

        /// <summary>
        /// The second item: its mapping.
        /// </summary>
        public TMapping Mapping { get; }
    }
}
