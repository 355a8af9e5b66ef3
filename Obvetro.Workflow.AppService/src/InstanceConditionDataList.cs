/*
 * Typed List of InstanceConditionData that the condition service reads into and saves from.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class InstanceConditionDataList : List<InstanceConditionData>
	{
        public InstanceConditionDataList()
		{}
	}
}
