/*
 * Gives SystemSettings collections a named list type that adds no behaviour to List.
 */
using System.Collections.Generic;

using Obvetro.DataService;
using Obvetro.Common;

namespace Obvetro.Workflow.AppService
{
	public class SystemSettingsList : List<SystemSettings>
	{

		// constructor
		public SystemSettingsList() {}

	}
}
