/*
 * Serves precomputed statistics for workflow objects, read from one table per object type.
 * GetStatList loads the whole set for a type from the database on a cache miss and stores it under
 * the lowercased type name. It then optionally fills in permissions and filters by stat key.
 * GetObjectStats narrows that result to one object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Obvetro.Workflow.AppService
{
	public class Stats
	{
		public string StatSID { get; set; }
		public string ObjectSID { get; set; }
		public string StatKey { get; set; }
		public double Value { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int Permissions { get; set; }
		public DateTime Updated { get; set; }
	}

	public class StatService : BaseService
	{
		public StatService(Token t) : base(t)
		{

		}

		public List<Stats> GetObjectStats(ObjectType o, string ObjectSID, string[] statkeys, bool includePermissions)
		{
			// When permissions are requested, they are worked out for every stat of the type
			// before the ObjectSID match narrows the list.
			return GetStatList(o, statkeys, includePermissions).Where(m => m.ObjectSID == ObjectSID).ToList();
		}

		public List<Stats> GetStatList(ObjectType o, string[] statkeys, bool includePermissions)
		{
			List<Stats> result;
			// The cache key suffix is the lowercased enum name, e.g. ObjectType.Form gives "form",
			// so each type has its own entry.
			var r = GetCachedObject(CacheSettingKey.Stats, o.ToString().ToLower());
			if (r == null)
			{
				result = ListFromDB(o);
				SetCachedObject(CacheSettingKey.Stats, result, result.Count,  o.ToString().ToLower());
			}
			else
			{
				result = (List<Stats>)r;
			}

			if (includePermissions)
			{
				// These are the cached instances, so the permissions written here stay on them for
				// later callers that read the same entry.
				foreach (Stats s in result)
				{
					s.Permissions = GetPermissions(o, s.ObjectSID);
				}
			}

			if (statkeys != null && statkeys.Length > 0)
			{
				// Only StatKey is lowercased, so statkeys must already be lowercase: {"views"}
				// matches a key stored as "Views", but {"Views"} matches nothing. Filtering builds
				// a new list and leaves the cached one whole.
				result = result.Where(s => statkeys.Contains(s.StatKey.ToLower())).ToList();
			}

			return result;

		}

		public List<Stats> ListFromDB(ObjectType o)
		{
			string sql = "select * from ";
			List<Stats> result = new List<Stats>();
			// The type chooses the table name that is appended to the SELECT.
			switch (o)
			{
				case ObjectType.Process:
					sql += "stats_process";
					break;
				case ObjectType.Category:
					sql += "stats_category";
					break;
				case ObjectType.Form:
					sql += "stats_form";
					break;
				case ObjectType.Group:
					sql += "stats_group";
					break;
				case ObjectType.Contact:
					sql += "stats_contact";
					break;
				case ObjectType.Role:
					sql += "stats_role";
					break;
				case ObjectType.Report:
					sql += "stats_report";
					break;
			}
			DataService d = new DataService(_token);
			foreach (DataRow r in d.Provider.DataTable(sql).Rows)
			{
				result.Add(new Stats()
				{
					StatSID = ParseGuid(r["stat_guid"]),
					ObjectSID = ParseGuid(r["sid"]),
					Name = r["name"].ToString(),
					StatKey = r["STAT_KEY"].ToString(),
					Value = double.Parse(r["STAT_VAL"].ToString()),
					Description = r["description"].ToString(),
					Updated = (DateTime)r["updated"]
				});
			}

			return result;
		}
	}
}
