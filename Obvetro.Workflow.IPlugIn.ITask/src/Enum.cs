/*
 * Enumerations shared by the plug-in task types: property direction and data type, save mode,
 * control type and execution state.
 */
using System;
namespace Obvetro.Workflow.IPlugIn.ITask
{
    public enum PlugInPropertyType
    {
        Input,
        Output,
        Both        
    }

    public enum PlugInSaveMode
    {
        Save,
        SaveComplete,
        SaveCompleteNoRedirect,
        SaveExit,
        Exit,
        SaveUpdate
    }

    public enum PlugInControlType
    {
        Base,
        Configuration,
        Runtime
    }

    public enum PlugInPropertyDataType
    {
        String,
        Numeric,
        DateTime,
        List,
        Object,
        FileAttachment,
        Xml
    }

    /// <summary>
    /// Completed has value 0, so an unset ExecutionState reads as Completed;
    /// PlugInDataListEventArgs therefore starts its field at Initialized.
    /// </summary>
    public enum ExecutionState
    {
        Completed,
        Timed_Out,
        Cancelled,
        Started,
        Initialized,
        Failed
    }
}
