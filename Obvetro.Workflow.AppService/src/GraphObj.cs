/*
 * XML-serializable classes that map a graph-model document onto objects, plus a task-flow record
 * and its list type. XmlSerializer reads an mxGraphModel root, then the cells under its root
 * element, then each cell's geometry and any points that geometry holds. Cell, geometry and point
 * values are all kept as strings, so any numeric or boolean meaning has to be parsed by the
 * caller. TaskFlow is a separate property bag whose IndependentEval flag is read from one bit of
 * an internal mask.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// The root element must be named mxGraphModel and carry no XML namespace, or XmlSerializer
    /// rejects the document.
    /// </summary>
    [XmlRoot(ElementName = "mxGraphModel", Namespace = "")]
    public class mxGraphModel
    {
        [XmlAttribute]
        public string saved { get; set; }
        /// <summary>
        /// Cells are read from the children of a single root element, and each child element is
        /// named mxCell after the item type.
        /// </summary>
        [XmlArray("root")]
        public List<mxCell> cells { get; set; }
    }
    /// <summary>
    /// One graph node. Whether it acts as a vertex or an edge is carried only in the string
    /// attributes, and any attribute missing from the XML stays null.
    /// </summary>
    public class mxCell
    {
        [XmlAttribute]
        public string id { get; set; }
        [XmlAttribute]
        public string value { get; set; }
        [XmlAttribute]
        public string style { get; set; }
        [XmlAttribute]
        public string vertex { get; set; }
        [XmlAttribute]
        public string parent { get; set; }
        [XmlAttribute]
        public string source { get; set; }
        [XmlAttribute]
        public string target { get; set; }
        [XmlAttribute]
        public string edge { get; set; }
        /// <summary>
        /// Read from a child element named mxGeometry, not from an attribute; it is null when the
        /// cell has no geometry.
        /// </summary>
        [XmlElement]
        public GraphGeometry mxGeometry { get; set; }
        [XmlAttribute]
        public string tasktypesid { get; set; }
        [XmlAttribute]
        public string itask_sids { get; set; }
        [XmlAttribute]
        public string executionmode { get; set; }
        [XmlAttribute]
        public string threaded { get; set; }
        [XmlAttribute]
        public string status { get; set; }
        [XmlAttribute]
        public string connectable { get; set; }
    }
    public class GraphGeometry
    {
        [XmlAttribute]
        public string x { get; set; }
        [XmlAttribute]
        public string y { get; set; }
        [XmlAttribute]
        public string width { get; set; }
        [XmlAttribute]
        public string height { get; set; }
        /// <summary>
        /// as is a C# keyword, so the property takes another name and the attribute name is mapped
        /// back to as.
        /// </summary>
        [XmlAttribute("as")]
        public string asval { get; set; }
        [XmlAttribute]
        public string relative { get; set; }        
        [XmlElement]
        public mxPoint mxPoint { get; set; }
        /// <summary>
        /// Points are nested under an Array element, one mxPoint element per item.
        /// </summary>
        [XmlArray("Array")]
        public List<mxPoint> points { get; set; }
    }
    public class mxPoint
    {
        [XmlAttribute]
        public string x { get; set; }
        [XmlAttribute]
        public string y { get; set; }
        [XmlAttribute("as")]
        public string asval { get; set; }
    }

    /// <summary>
    /// Mutable record for one task in a flow. Apart from IndependentEval, every property reads or
    /// writes one backing field with no validation.
    /// </summary>
    public class TaskFlow : BaseObject
    {
        public TaskFlow() { }
        #region Properties
        string _sourceid, _sourcelink, _childid;
        string _taskname;
        int _level;
        private double _rowpos;
        /// <summary>
        /// Starts as an empty list, so SourceTasks is non-null until the setter assigns null.
        /// </summary>
        ArrayList _sourcetasks = new ArrayList();
        TaskQueueRank _queuerank;
        TaskState _sourcetaskstate;
        string _transitionid;
        TransitionType _transtype;
        bool _rowcopy, _colcopy, _loopback;
        float _prop, _childprop;
        DateTime _date;

        string _shape;
        string _image;
        int _order;

        /// <summary>
        /// Bit mask behind IndependentEval. It is internal, so only code in the same assembly can
        /// set it.
        /// </summary>
        internal int _statevalbm;

        public string Name
        {
            get { return _taskname; }
            set { _taskname = value; }
        }
        public bool LoopBack
        {
            get { return _loopback; }
            set { _loopback = value; }
        }
        public string SourceTaskID
        {
            get { return _sourceid; }
            set { _sourceid = value; }
        }
        public string TransitionID
        {
            get { return _transitionid; }
            set { _transitionid = value; }
        }

        public ArrayList SourceTasks
        {
            get { return _sourcetasks; }
            set { _sourcetasks = value; }
        }
        public int Order
        {
            get { return _order; }
            set { _order = value; }
        }
        public string ChildLinkID
        {
            get { return _childid; }
            set { _childid = value; }
        }
        public string SourceLinkID
        {
            get { return _sourcelink; }
            set { _sourcelink = value; }
        }
        public TransitionType TransitionType
        {
            get { return _transtype; }
            set { _transtype = value; }
        }
        public int Level
        {
            get { return _level; }
            set { _level = value; }
        }
        public double Position
        {
            get { return _rowpos; }
            set { _rowpos = value; }
        }
        /// <summary>
        /// Tests bit value 4: a mask of 6 (binary 110) gives 6 &amp; 4 = 4 and returns true, while
        /// 3 (binary 011) gives 0 and returns false.
        /// </summary>
        public bool IndependentEval
        {
            get { return (this._statevalbm & 4) == 4; }
        }

        public TaskQueueRank QueueRank
        {
            get { return _queuerank; }
            set { _queuerank = value; }
        }
        public TaskState State
        {
            get { return _sourcetaskstate; }
            set { _sourcetaskstate = value; }
        }
        public string Image
        {
            get { return _image; }
            set { _image = value; }
        }
        public string TaskTypeSID { get; set; }
        public string Shape
        {
            get { return _shape; }
            set { _shape = value; }
        }
        public DateTime Date1
        {
            get { return _date; }
            set { _date = value; }
        }
        public bool RowCopy
        {
            get { return _rowcopy; }
            set { _rowcopy = value; }
        }
        public bool ColCopy
        {
            get { return _colcopy; }
            set { _colcopy = value; }
        }
        public float Proportion
        {
            get { return _prop; }
            set { _prop = value; }
        }
        public float ChildProportion
        {
            get { return _childprop; }
            set { _childprop = value; }
        }
        #endregion
    }
    /// <summary>
    /// Named list type for TaskFlow objects; it adds nothing to List&lt;TaskFlow&gt;.
    /// </summary>
    public class TaskFlowList : System.Collections.Generic.List<TaskFlow>
    {
        public TaskFlowList() { }
    }
    
}
