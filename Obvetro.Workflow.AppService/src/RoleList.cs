/*
 * A list of Role objects with no members beyond List<Role>, used as a named collection type.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace Obvetro.Workflow.AppService
{
	public class RoleList : List<Role>
	{
		public RoleList()
		{
		}

	}
}
