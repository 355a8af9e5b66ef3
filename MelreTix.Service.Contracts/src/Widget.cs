/*
 * Widget is a serializable description of a dashboard component, with a numeric WidgetType and a
 * read-only string TypeF that serializes its name. Converter.Import and Converter.Export map it to
 * and from the AppService Widget. Each copies description, file name, name, selectability and
 * type, and then the base fields. Both methods return null for null input.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class Widget : BaseContract
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Neither Import nor Export copies this value.
        /// </summary>
        [DataMember]
        public int Settings { get; set; }

        [DataMember]
        public bool UserSelectable { get; set; }

        [DataMember]
        public WidgetType Type { get; set; }

        /// <summary>
        /// This returns the lowercase member name, for example "chart" for the value 2. The empty
        /// setter lets deserialization proceed while ignoring the incoming text.
        /// </summary>
        [DataMember]
        public string TypeF
        {
            get { return Type.ToString(); }
            set { /*never set*/}
        } 

        public class Converter
        {
            /// <summary>
            /// Type is cast by number from the source, so a source value of 1 becomes grid.
            /// </summary>
            public static Widget Import(Obvetro.Workflow.AppService.Widget widget)
            {
                if (widget != null)
                {
                    var w = new Widget()
                    {
                        Description = widget.Description,
                        FileName = widget.FileName,
                        Name = widget.Name,
                        UserSelectable = widget.UserSelectable,
                        Type = (WidgetType)widget.Type
                    };

                    BaseContract.Converter.Import(widget, w);

                    return w;
                }

                return null;
            }

            /// <summary>
            /// This mirrors Import: the initializer sets the Widget fields, then
            /// BaseContract.Converter.Export copies the inherited ones.
            /// </summary>
            public static Obvetro.Workflow.AppService.Widget Export(Widget widget)
            {
                if (widget != null)
                {
                    var f = new Obvetro.Workflow.AppService.Widget
                    {
                        Description = widget.Description,
                        FileName = widget.FileName,
                        UserSelectable = widget.UserSelectable,
                        Name = widget.Name,
                        Type = (Obvetro.Workflow.AppService.WidgetType)widget.Type
                    };

                    BaseContract.Converter.Export(widget, f);

                    return f;
                }

                return null;
            }
        }

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<Widget> Items { get; set; }
        }
    }
}
