using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Generic typed list of DIPropertyValue objects.
    /// </summary>
    /// <remarks> 
    /// Simply a typed List.
    /// </remarks>
    public class DIPropertyValueList : List<DIPropertyValue>
    {
        /// <summary>
        /// Parameterless constructor, so the list starts empty and is filled afterwards.
        /// </summary>
        public DIPropertyValueList()
        {
        }
    }

}
