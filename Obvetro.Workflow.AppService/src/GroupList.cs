/*
 * Typed List of Group objects, adding nothing beyond a default constructor.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
	public class GroupList : List<Group>
	{
        public GroupList()
		{}
	}
}
