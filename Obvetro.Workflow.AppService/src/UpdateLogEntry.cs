/*
 * A plain data record for one step of an update run. It holds the file and paths involved, when it
 * ran, flags for new, updated and successful, and text for any exception, results or script. It
 * has no behaviour of its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace Obvetro.Workflow.AppService
{
	public class UpdateLogEntry
	{
		public string FileName { get; set; }
		public string SourcePath { get; set; }
		public string DestinationPath { get; set; }
		public DateTime UpdateDate { get; set; }
		public bool IsNew { get; set; }
		public bool Updated { get; set; }
		public bool Successful { get; set; }
		public string Exception { get; set; }
		public string Results { get; set; }
		public string Script { get; set; }
		public UpdateLogEntryType EntryType { get; set; }
	}
}
