/*
 * Carries a key/value setting over the service contract and converts it from the workflow
 * library's SystemSettings; the nested List wraps a collection of settings.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Web;
    using System.Runtime.Serialization;    
    using Obvetro.Workflow.AppService;
    
    [DataContract]
    public class SystemSettings : BaseContract 
	{    
		[DataMember] public string Key { get; set; }
        [DataMember] public string Value { get; set; }
        [DataMember] public string DataInstance { get; set; }

        #region Converter

        public class Converter 
        {
            /// <summary>
            /// Returns null for a null source. Only Key and Value are copied before BaseContract's
            /// converter runs, so DataInstance is not set and stays null on the imported object.
            /// </summary>
            public static SystemSettings Import(Obvetro.Workflow.AppService.SystemSettings systemsettings)
            {
                if (systemsettings != null)
                {
                    SystemSettings sys = new SystemSettings
                    {
                        Key = systemsettings.Key
                        , Value = systemsettings.Value
                    };
                    BaseContract.Converter.Import(systemsettings, sys);
                    return sys;
                }
                else return null;
            }

		}
        #endregion  

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<SystemSettings> Items { get; set; }
        }
    }
}
