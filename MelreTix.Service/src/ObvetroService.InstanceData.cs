/*
 * Reads instance task data from the workflow InstanceTaskDataService, either for a whole instance
 * or for one task recipient, and converts each record to the contract InstanceTaskData. Both
 * methods return all records at once without paging, and TotalItemCnt is set from the converted
 * list, so it always equals the number of Items.
 */
using MelreTix.Service.Contracts;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.InstanceTaskData;
using System;
using System.Collections.Generic;
using System.Linq;
using InstanceTaskData = MelreTix.Service.Contracts.InstanceTaskData;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public InstanceTaskData.List GetInstanceData(string instance_sid)
        {
            InstanceTaskDataService service = new InstanceTaskDataService(this._userToken);

            // The converted sequence is materialized into a List first, so Count and Items come
            // from the same single pass over service.List.
            var list = new List<InstanceTaskData>(service.List(instance_sid).Select(itaskdata => InstanceTaskData.Converter.Import(itaskdata)));
            var ret_list = new InstanceTaskData.List();
            ret_list.TotalItemCnt = list.Count;
            ret_list.Items = list;

            return ret_list;
        }

        /// <summary>
        /// Gets the recipient task data.
        /// </summary>
        /// <param name="itask_recipient_sid">The itask_recipient_sid.</param>
        /// <returns></returns>
        public InstanceTaskData.List GetRecipientTaskData(string itask_recipient_sid)
        {
            InstanceTaskDataService service = new InstanceTaskDataService(this._userToken);

            // This works the same as GetInstanceData, but the records are selected by task
            // recipient sid through ListByRecipient.
            var list = new List<InstanceTaskData>(service.ListByRecipient(itask_recipient_sid).Select(itaskdata => InstanceTaskData.Converter.Import(itaskdata)));
            var ret_list = new InstanceTaskData.List();
            ret_list.TotalItemCnt = list.Count;
            ret_list.Items = list;

            return ret_list;
        }
    }
}
