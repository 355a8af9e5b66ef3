/*
 * A batch type that plugs into BatchBase by overriding Execute.
 */
namespace Obvetro.Workflow.AppService.Batch
{
    public class DynamicGroupMapper : BatchBase
    {
        public override BatchExeResponse Execute(params object[] exeParams)
        {
            return null;
        }
    }
}
