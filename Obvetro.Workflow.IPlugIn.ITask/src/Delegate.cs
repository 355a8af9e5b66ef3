/*
 * Declares the handler signatures for plug-in events: Insert and Delete pass one data item, Update
 * passes a list, and DataBind and DataReload pass the plug-in.
 */
namespace Obvetro.Workflow.IPlugIn.ITask
{
    public delegate void Insert(object sender, PlugInDataEventArgs e);
    public delegate void Delete(object sender, PlugInDataEventArgs e);
    public delegate void Update(object sender, PlugInDataListEventArgs e);
    public delegate void DataBind(object sender, PlugInEventArgs e);
    public delegate void DataReload(object sender, PlugInEventArgs e);
}
