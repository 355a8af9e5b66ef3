/*
 * Copies a form definition field by field between the workflow service's PowerForm and this data
 * contract. Each direction then hands the pair of objects to BaseContract.Converter for the shared
 * base members. The form type enum is cast across in both directions, which carries its underlying
 * numeric value. The nested List wraps several forms for transport under ObjectList.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class PowerForm : BaseContract
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string CategoryName { get; set; }
        [DataMember]
        public string CategorySID { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string MongoID { get; set; }
        [DataMember]
        public PowerFormType PowerFormType { get; set; }
        [DataMember]
        public bool IsTemplate { get; set; }
        [DataMember]
        public int Version { get; set; }
        [DataMember]
        public string VersionOf { get; set; }

        public class Converter
        {
            /// <summary>
            /// Expects a non-null pform. Its properties are read directly, so a null throws
            /// NullReferenceException.
            /// </summary>
            public static PowerForm Import(Obvetro.Workflow.AppService.PowerForm pform)
            {
                // The PowerFormType cast in this initializer keeps the number, not the name, so a
                // service value arrives as whichever contract value has the same number.
                var obj = new PowerForm
                {
                    CategorySID = pform.CategorySID,
                    Name = pform.Name,
                    CategoryName = pform.CategoryName,
                    Description = pform.Description,
                    MongoID = pform.MongoID,
                    PowerFormType = (PowerFormType)pform.PowerFormType,
                    IsTemplate = pform.IsTemplate,
                    Version = pform.Version,
                    VersionOf = pform.VersionOf,
                };
                BaseContract.Converter.Import(pform, obj);
                return obj;
            }

            /// <summary>
            /// Also expects a non-null pform, which is dereferenced without a check.
            /// </summary>
            public static Obvetro.Workflow.AppService.PowerForm Export(PowerForm pform)
            {

                var obj = new Obvetro.Workflow.AppService.PowerForm
                {
                    CategorySID = pform.CategorySID,
                    Name = pform.Name,
                    Description = pform.Description,
                    CategoryName = pform.CategoryName,
                    MongoID = pform.MongoID,
                    PowerFormType = (Obvetro.Workflow.AppService.PowerFormType)pform.PowerFormType,
                    Version = pform.Version,
                    VersionOf = pform.VersionOf,
                };
                // Runs last, after the form's own fields have been set on the service object.
                BaseContract.Converter.Export(pform, obj);
                return obj;

            }
        }

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<PowerForm> Items { get; set; }
        }
    }
}
