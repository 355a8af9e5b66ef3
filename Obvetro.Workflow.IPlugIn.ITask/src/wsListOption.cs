/*
 * One entry of wsDataItem.ListOptions, holding a value, a label and a selected flag.
 */
namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class wsListOption
    {
        public string Value;
        public string Label;
        public bool Selected;
    }
}
