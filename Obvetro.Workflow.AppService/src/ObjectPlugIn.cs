/*
 * Describes a plug-in as a BaseObject: its name, description, PlugInType, the assembly path and
 * class name it is loaded from, and a source file. PlugInList is a typed list of them. The
 * properties only store and return their fields, with no checks.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class PlugIn : BaseObject
    {
        private string _name;
        private string _assemblypath;
        private string _classname;
        private string _description;
        private PlugInType _plugintype;
        private string _sourcefile;
        public PlugIn()
        {
            // Names PLUG_IN_ID as the sequence column held by the base object.
            _seqcolumn = "PLUG_IN_ID";
        }

        public PlugIn(Token t)
        {
            // Stores the token and sets tv to true, then names the same sequence column as the
            // parameterless constructor.
            _token = t;
            tv = true;
            _seqcolumn = "PLUG_IN_ID";
        }

        /// <summary>
        /// Stores the token, but unlike the other two constructors it leaves the sequence column
        /// unset.
        /// </summary>
        public PlugIn(Token t, string id)
        {

            Task.TaskService s = new Obvetro.Workflow.AppService.Task.TaskService(t);
            _token = t;
        }

        #region Convenience Methods

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;

            }

        }
         public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
            }
         }
        public PlugInType PlugInType
        {
            get
            {
                return _plugintype;
            }
            set
            {
                _plugintype = value;
            }
        }
        /// <summary>
        /// A plain stored path; nothing in this class checks that the file exists.
        /// </summary>
        public string AssemblyPath
        {
            get
            {
                return _assemblypath;
            }
            set
            {
                _assemblypath = value;
            }
        }
        
        /// <summary>
        /// Stored as given; nothing here checks that the class can be found in the assembly.
        /// </summary>
        public string ClassName
        {
            get
            {
                return _classname;
            }
            set
            {
                _classname = value;
            }
        
        }
        public string SourceFile
        {
            get
            {
                return _sourcefile;
            }
            set
            {
                _sourcefile = value;
            }
        }
        #endregion

    }

    public class PlugInList : System.Collections.Generic.List<PlugIn>
    {
        public PlugInList()
            : base()
        {
        }
    }
}
