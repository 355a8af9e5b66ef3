/*
 * Maps a data object record between this contract and the engine type of the same name. Import
 * copies Name, Description, ObjectID and Requests, while Export copies only Name and Description.
 * Both directions then hand off to BaseContract.Converter.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    public class DataObject : BaseContract
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Description { get; set; }
        [DataMember()]
        public string ObjectID { get; set; }
        [DataMember()]
        public string Requests { get; set; }

        public DataObject()
        {
        }


        public class Converter
        {
            /// <summary>
            /// The engine type is written with its full namespace because this class has the same
            /// simple name. A null input yields null.
            /// </summary>
            public static DataObject Import(Obvetro.Workflow.AppService.DataObject dob)
            {
                DataObject c = null;

                if (dob != null)
                {
                    c = new DataObject
                    {

                        Name = dob.Name,
                        Description = dob.Description,
                        ObjectID = dob.ObjectID,
                        Requests = dob.Requests,
                    };

                    BaseContract.Converter.Import(dob, c);
                }

                return c;
            }

            /// <summary>
            /// ObjectID and Requests are not copied to the engine object. Only Name, Description
            /// and whatever the base converter sets travel out.
            /// </summary>
            public static Obvetro.Workflow.AppService.DataObject Export(DataObject dob)
            {
                Obvetro.Workflow.AppService.DataObject c = null;

                if (dob != null)
                {
                    c = new Obvetro.Workflow.AppService.DataObject
                    {
                        Name = dob.Name,
                        Description = dob.Description,
                    };

                    BaseContract.Converter.Export(dob, c);
                }

                return c;
            }
        }

        [DataContract()]
        public class List : ObjectList
        {
            [DataMember()]
            public List<DataObject> Items { get; set; }
        }

    }
}
