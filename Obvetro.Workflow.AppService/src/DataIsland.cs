/*
 * Builds an XML data island string for a workflow instance by serializing the Instance with
 * XmlSerializer and transforming that XML with an XSL stylesheet stored in the web application.
 * GetDataIslandForRunTask loads a stored instance by its SID. GetDataIslandForFormPreview builds
 * an in-memory instance instead. Both pass the instance to getDataIslandFromInstance, which needs
 * an active HttpContext to find the stylesheet.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Data;

namespace Obvetro.Workflow.AppService
{
	public class DataIsland : BaseObject
	{
        public DataIsland() { }
        
		/// <summary>
		/// Provides methods for building workflow DataIslands.
		/// </summary>
		public class DataIslandService : BaseService
		{
			public DataIslandService(Token t) : base(t) { }

			/// <summary>
			/// Returns dataisland for the given instance
			/// </summary>
			/// <param name="InstanceSID"></param>
			/// <returns></returns>
			public string GetDataIslandForRunTask(string InstanceSID)
			{
				string di = "";
				try
				{
                    Instance.InstanceService ins = new Instance.InstanceService(_token);
                    // The instance is loaded with the same token as this service.
                    Instance instance = ins.Select(InstanceSID);
                    di = getDataIslandFromInstance(instance);
				}
				catch (Exception e)
				{
					throw e;
				}
				
				return di;
			}

			public string GetDataIslandForFormPreview()
			{
				string di = "";
				try
				{
                    Instance instance = new Instance();
                    // The preview instance is never loaded from storage; it gets ID -1, and the
                    // current user's contact profile becomes both requester and client.
                    instance.ID = -1;
                    Contact.ContactService cService = new Contact.ContactService(_token);
                    // The first item from SelectDetail is cast to ContactProfile, so an empty
                    // result throws here.
                    ContactProfile contact = (ContactProfile)cService.SelectDetail(_token.UserID)[0];
                    instance.Requester = contact;
                    instance.Client = contact;
                    di = getDataIslandFromInstance(instance);
				}
				catch (Exception e)
				{
					throw e;
				}

				return di;
			}

			private string getDataIslandFromInstance(Instance instance)
			{
				string dataIsland = "";
				try
				{
					MemoryStream mstream = new MemoryStream();
					MemoryStream dstream = new MemoryStream();
				
					XmlSerializer requestSerializer = new XmlSerializer(instance.GetType());

					XmlTextWriter dwriter = new XmlTextWriter(dstream, System.Text.Encoding.UTF8);

					requestSerializer.Serialize(dwriter, instance);

					XmlDocument root = new XmlDocument();
					// The serialized XML is in dstream, and the writer has left the position at
					// its end, so the stream is rewound before Load reads it.
					dwriter.BaseStream.Position = 0;
					root.Load(dwriter.BaseStream);

					
					XmlTextWriter writer = new XmlTextWriter(mstream, System.Text.Encoding.UTF8);

					XslCompiledTransform transformer = new XslCompiledTransform();
					XmlDocument stylesheet = new XmlDocument();
					// MapPath resolves the app-relative stylesheet path through
					// HttpContext.Current, so this only works during a web request.
					transformer.Load(System.Web.HttpContext.Current.Server.MapPath("~/iwrequest/request/dataisland/dataisland.xsl"));
					
					transformer.Transform(root, writer);
					// Flushing pushes the transformed output into mstream, and rewinding lets the
					// reader below return all of it as one string.
					writer.Flush();
					mstream.Position = 0;

					String x;
					x = new StreamReader(mstream).ReadToEnd();
                    dataIsland = x;

				}
				catch
				{
					throw;
				}
			
				return dataIsland;
			}

		}
	}
}
