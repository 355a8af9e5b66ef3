using System;
using System.Collections.Generic;
using System.Web;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Connects a source task in a given state to a destination task; the loop-back flag marks an
    /// edge that returns to an earlier task.
    /// </summary>
    public class Transition : BaseObject
    {
        private string _sourcetaskid;
        private string _sourceparenttaskid;
        private TaskState _taskstate;
        private string _desttaskid;
        private string _name;
        private string _sourcetaskname;
        private TransitionType _transtype;
        private ConditionList _conditions;
        private bool _loopback;

        public Transition() { }
        public Transition(Token t)
        {
            _token = t;
            // Sets tv only in this constructor: a transition built with an id is an existing one.
            tv = true;
        }
        public Transition(Token t, string id)
        {
            _token = t;
            _sid = id;
        }

        /// <summary>
        /// Gets/sets the task state, required
        /// </summary>
        public TaskState SourceState
        {
            get { return _taskstate; }
            set { _taskstate = value; }
        }

        /// <summary>
        /// Gets/sets the source task id, required
        /// </summary>
        public string SourceTaskID
        {
            get { return _sourcetaskid; }
            set { _sourcetaskid = value; }
        }

        /// <summary>
        /// Gets/sets the source task parent id. For Loop Begin transitions this will be id.
        /// </summary>
        public string SourceParentTaskID
        {
            get { return _sourceparenttaskid; }
            set { _sourceparenttaskid = value; }
        }

        public string SourceTaskName
        {
            get { return _sourcetaskname; }
            set { _sourcetaskname = value; }
        }

        /// <summary>
        /// Gets/sets the destination task id, required
        /// </summary>
        public string DestinationTaskID
        {
            get { return _desttaskid; }
            set { _desttaskid = value; }
        }

        /// <summary>
        /// Filled only when the row carries TASK_TYPE_GUID, as the instance-transitions view does.
        /// </summary>
        public string DestinationTaskTypeSID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the ConditionList, required
        /// </summary>
        private ConditionList Conditions
        {
            get { return _conditions; }
            set { _conditions = value; }
        }

        public TransitionType Type
        {
            get { return _transtype; }
            set { _transtype = value; }
        }

        public bool LoopBack
        {
            get { return _loopback; }
            set { _loopback = value; }
        }


    }

    /// <summary>
    /// A plain list of transitions.
    /// </summary>
    public class TransitionList : List<Transition>
    {
        public TransitionList()
        { }
    }
}
