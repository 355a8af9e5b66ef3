/*
 * A list of S3Object items with no members beyond List<S3Object>, returned by the S3Service
 * queries.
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
	public class S3ObjectList : List<S3Object>
	{
		public S3ObjectList()
		{
		}
	}
}
