/*
 * Gathers host and process facts for a diagnostics view. The static properties read the runtime or
 * DNS afresh on every get. GetAllSystemInfo collects them, along with the install path, a file
 * write test and the processor count, into a Hashtable keyed by display labels.
 * CheckFilePermissions checks that the process can create and delete a file in the application
 * folder and its attachments subfolder, and reports each step as coloured HTML spans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Obvetro.Workflow.AppService
{
	public class SystemDetails
	{
		private static string productDescription = string.Empty;

		private static string fileVersion = string.Empty;

		/// <summary>
		/// This is the version of the assembly holding this class. The static field keeps the last
		/// value read.
		/// </summary>
		public static string FileVersion
		{
			get
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				if (executingAssembly != (Assembly)null)
				{
					fileVersion = executingAssembly.GetName().Version.ToString();
				}
				return fileVersion;
			}
		}

		public static string ProductDescription
		{
			get
			{
				// GetCallingAssembly gives the assembly of the code calling this getter, so the
				// description depends on which assembly asks.
				Assembly callingAssembly = Assembly.GetCallingAssembly();
				if (callingAssembly != (Assembly)null)
				{
					object[] customAttributes = callingAssembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), inherit: false);
					if (customAttributes != null && customAttributes.Length != 0)
					{
						productDescription = ((AssemblyDescriptionAttribute)customAttributes[0]).Description;
					}
					if (string.IsNullOrEmpty(productDescription))
					{
						productDescription = string.Empty;
					}
				}
				return productDescription;
			}
		}

		public static string HostName
		{
			get
			{
				return Dns.GetHostName();
			}
		}

		public static string IpAddresses
		{
			get
			{
				// Lists every address the host name resolves to, joined with commas.
				string[] value = (from ip in Dns.GetHostAddresses(HostName)
								  select ip.ToString()).ToArray();
				return string.Join(",", value);
			}
		}

		public static string AppPoolName
		{
			get
			{
				// GetEnvironmentVariable returns null when the process has no APP_POOL_ID
				// variable.
				return Environment.GetEnvironmentVariable("APP_POOL_ID");
			}
		}

		public static string OS
		{
			get
			{
				return Environment.OSVersion.VersionString;
			}
		}

		public static string UserInfo
		{
			get
			{
				return Environment.UserDomainName + "\\" + Environment.UserName + " " + (Environment.UserInteractive ? "(Interactive)" : "(Not Interactive)");
			}
		}

		public static string MemoryInUse
		{
			get
			{
				// WorkingSet is a long, so both divisions are whole-number: 157,286,400 bytes
				// gives 150, printed as "150.00 MB", and the decimals always show .00.
				return $"{Environment.WorkingSet / 1024 / 1024:0.00}" + " MB";
			}
		}

		public string CheckFilePermissions()
		{
			List<string> uploads = new List<string>();
			List<string> permissionsLog = new List<string>();
			uploads.Add(AppDomain.CurrentDomain.BaseDirectory);
			uploads.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "attachments"));
			// One file-time stamp names the probe file in both folders and is used again for the
			// delete, so create and delete hit the same path.
			string checkTimeStamp = DateTime.Now.ToFileTime().ToString();
			uploads.ForEach(delegate(string p)
			{
				bool permissionsIssue = false;
				try
				{
					string file = Path.Combine(p, "_permissionsCheck_" + checkTimeStamp + ".txt");
					FileStream fileStream = File.Create(file);
					permissionsLog.Add("<span style='color:green'>New file created at " + p + "</span>");
					fileStream.Close();
				}
				catch (Exception ex)
				{
					permissionsLog.Add("<span style='color:red'>Could not create file at " + p + "\n\n" + ex.Message + "</span>");
					permissionsIssue = true;
				}
				// The delete is tried only after a successful create, so a folder that refused the
				// write logs a single red line.
				if (!permissionsIssue)
				{
					try
					{
						string file = Path.Combine(p, "_permissionsCheck_" + checkTimeStamp + ".txt");
						File.Delete(file);
						permissionsLog.Add("<span style='color:green'>New file deleted at " + p + "</span>");
					}
					catch (Exception ex)
					{
						permissionsLog.Add("<span style='color:red'>Could not delete file at " + p + "\n\n" + ex.Message + "</span>");
					}
				}
			});
			// The separator goes only between entries. Two folders give at most four entries and
			// three separators.
			return string.Join("\n\t-------------------------------------\n", permissionsLog.ToArray());
		}

		public Hashtable GetAllSystemInfo()
		{
			Hashtable systemInfo = new Hashtable();
			systemInfo["Version"] = FileVersion;
			systemInfo["Installed Path"] = AppDomain.CurrentDomain.BaseDirectory;
			systemInfo["Host Name"] = HostName;
			systemInfo["Application Pool"] = AppPoolName;
			systemInfo["IP Address(es)"] = IpAddresses;
			systemInfo["Operating System"] = OS;
			systemInfo["User Info"] = UserInfo;
			// Builds the value by creating and removing real files on disk each time this table is
			// filled.
			systemInfo["File Permissions"] = CheckFilePermissions();
			systemInfo["App Memory Used"] = MemoryInUse;
			systemInfo["Processors"] = Environment.ProcessorCount.ToString();
			return systemInfo;
		}
	}
}
