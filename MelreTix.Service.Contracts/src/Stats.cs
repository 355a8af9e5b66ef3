/*
 * Carries a single named statistic value and converts it from the workflow library's Stats.
 * SearchItem uses it for each entry of its Stats list, and the nested List wraps a collection for
 * serialization.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Web;
    using System.Runtime.Serialization;

    using Obvetro.Workflow.AppService;
    
    [DataContract]
    public class Stats 
	{    
		[DataMember] public string Description { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// A plain int copied as is; its bits are not read anywhere here.
        /// </summary>
        [DataMember] public int Permissions { get; set; }
        [DataMember] public string ObjectSID { get; set; }
        [DataMember] public string StatKey { get; set; }
        [DataMember] public string StatSID { get; set; }
        [DataMember] public DateTime Updated { get; set; }
        [DataMember] public double Value { get; set; }

        #region Converter

        public class Converter 
        {
            /// <summary>
            /// Returns null for a null source and otherwise copies all eight fields one to one.
            /// Stats does not derive from BaseContract, so no base converter runs, and there is no
            /// Export.
            /// </summary>
            public static Stats Import(Obvetro.Workflow.AppService.Stats stats)
            {
                if (stats != null)
                {
                    return new Stats
                    {
                        Description = stats.Description
                        , Name = stats.Name
                        , Permissions = stats.Permissions
                        , ObjectSID = stats.ObjectSID
                        , StatKey = stats.StatKey
                        , StatSID = stats.StatSID
                        , Updated = stats.Updated
                        , Value = stats.Value
                    };
                }
                else
                    return null;
            }
        }

        #endregion  

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<Stats> Items { get; set; }
        }
    }
}
