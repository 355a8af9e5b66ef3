/*
 * Declares InstanceList, a List of Instance adding no members of its own.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
	public partial class Instance : BaseObject
	{
		public partial class InstanceService : BaseService
		{
		}
	}

	public class InstanceList : List<Instance>
	{

	}
}
