/*
 * Defines the serializable form record exposed by the service contracts and converts it to and
 * from the workflow FormBuilder form. Import and Export copy the same eight members field by field
 * in opposite directions, renaming only Description to FormDescription. Each then hands both
 * objects to the base contract converter for the shared members. The nested List wraps a list of
 * forms so they serialize as one result.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    [XmlRoot(ElementName = "form", Namespace = "api.workflow.example")]
    public class Form : BaseContract
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Category { get; set; }
        [DataMember]
        public string CategorySID { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public int PageCount { get; set; }
        [DataMember]
        public string InstanceSID { get; set; }
        [DataMember]
        public bool RenderInFrame { get; set; }

        public class Converter
        {
            /// <summary>
            /// Neither method checks for null, so a null argument throws a NullReferenceException
            /// when the initializer reads its first member.
            /// </summary>
            public static Form Import(Obvetro.Workflow.AppService.FormBuilder.Form form)
            {
                Form f = new Form()
                {
                    Name = form.Name,
                    CategorySID = form.CategorySID,
                    Category = form.Category,
                    PageCount = form.PageCount,
                    InstanceSID = form.InstanceSID,
                    Description = form.FormDescription,
                    RenderInFrame = form.RenderInFrame,
                    SID = form.SID
                };

                // The base converter runs after the initializer, so if it writes a member set
                // above, its value is the one kept.
                BaseContract.Converter.Import(form, f);

                return f;
            }

            public static Obvetro.Workflow.AppService.FormBuilder.Form Export(Form form)
            {
                Obvetro.Workflow.AppService.FormBuilder.Form f = new Obvetro.Workflow.AppService.FormBuilder.Form()
                {
                    Name = form.Name,
                    CategorySID = form.CategorySID,
                    Category = form.Category,
                    PageCount = form.PageCount,
                    InstanceSID = form.InstanceSID,
                    FormDescription = form.Description,
                    RenderInFrame = form.RenderInFrame,
                    SID = form.SID
                };

                BaseContract.Converter.Export(form, f);

                return f;
            }
        }

        [DataContract]
        [XmlRoot(ElementName = "formlist", Namespace = "api.workflow.example")]
        public new class List : ObjectList
        {
            [DataMember]
            public List<Form> Items { get; set; }
        }
    }
}
