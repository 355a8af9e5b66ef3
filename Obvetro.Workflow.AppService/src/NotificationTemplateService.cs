/*
 * Loads notification templates from XML files under the application's emailtemplates folders,
 * caches the list through BaseService, and picks one by task type name with a fallback to
 * _default. ListTemplates fills the cache on first use and GetTemplate reads from it.
 * GetNotifyAttachmentNames separately builds a display string of a task's attachment file names
 * through AttachmentService.
 */
using static Obvetro.Workflow.AppService.Attachment;
using static Obvetro.Workflow.AppService.Task;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;

namespace Obvetro.Workflow.AppService
{
    public class NotificationTemplateService
    {
        private Token _token;
        public NotificationTemplateService(Token t)
        {
            _token = t;
        }

        /// <summary>
        /// Returns the template whose TaskTypeName matches tasktypeName ignoring case, otherwise
        /// the one named _default; First throws InvalidOperationException when neither exists.
        /// </summary>
        public NotificationTemplate GetTemplate(string tasktypeName)
        {
            List<NotificationTemplate> list = ListTemplates();
            if (list.Exists(t => t.TaskTypeName.Equals(tasktypeName, StringComparison.OrdinalIgnoreCase)))
            {
                return list.First(t => t.TaskTypeName.Equals(tasktypeName, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // This fallback compares case-sensitively, so the template file must be named
                // exactly _default.xml.
                return list.First(t => t.TaskTypeName.Equals("_default"));
            }
        }

        /// <summary>
        /// Builds the list on the first call and caches it for later calls; an empty list is cached
        /// too when no folder or file exists.
        /// </summary>
        public List<NotificationTemplate> ListTemplates()
        {
            BaseService baseS = new BaseService(_token);
            if (baseS.GetCachedObject(CacheSettingKey.NotificationTemplates) == null)
            {
                string applicationRoot = AppDomain.CurrentDomain.BaseDirectory;
                // The DataID folder is scanned first, so its files win over same-named shared
                // ones.
                string[] templateDirs = new string[]
                {
                    Path.Combine(applicationRoot, "emailtemplates","" + _token.DataID),
                    Path.Combine(applicationRoot,"emailtemplates")
                };
                List<NotificationTemplate> templatesList = new List<NotificationTemplate>();
                foreach (string path in templateDirs)
                {
                    if (Directory.Exists(path))
                    {
                        string[] templates = Directory.GetFiles(path, "*.xml");
                        foreach (string templateFile in templates)
                        {
                            // Names are compared ignoring case, e.g. 42/Approval.xml loaded first
                            // hides shared approval.xml.
                            if (!templatesList.Exists(t => t.TaskTypeName.Equals(Path.GetFileNameWithoutExtension(templateFile), StringComparison.OrdinalIgnoreCase)))
                            {
                                NotificationTemplate template = new NotificationTemplate();
                                template.TaskTypeName = Path.GetFileNameWithoutExtension(templateFile);
                                XmlDocument reader = new XmlDocument();
                                reader.Load(templateFile);
                                // The text is the first child node, such as a text or CDATA node,
                                // of the first body and subject elements; a file lacking either
                                // element throws before anything is cached.
                                template.Body = reader.SelectSingleNode("//body").ChildNodes[0].InnerText;
                                template.Subject = reader.SelectSingleNode("//subject").ChildNodes[0].InnerText;
                                templatesList.Add(template);
                            }
                        }

                    }
                }
                baseS.SetCachedObject(CacheSettingKey.NotificationTemplates, templatesList);

                return templatesList;
            }
            else
            {
                return baseS.GetCachedObject(CacheSettingKey.NotificationTemplates) as List<NotificationTemplate>;
            }
        }

        /// <summary>
        /// Joins the formatted_filename of each attachment SID in t.NotifyAttachmentSIDs; returns
        /// an empty string when there are none, and SIDs that AttachmentService cannot resolve add
        /// no name.
        /// </summary>
        public string GetNotifyAttachmentNames(Task t)
        {
            if (string.IsNullOrEmpty(t.NotifyAttachmentSIDs)) return "";

            AttachmentService s = new AttachmentService(_token);
            string[] fileSids = t.NotifyAttachmentSIDs.Split(',');
            string filenames = "";
            for (int i = 0; i < fileSids.Length; i++)
            {
                Dictionary<string, string> d = s.GetFileInfo(t.SID, "task", fileSids[i]);
                if (d != null)
                {
                    filenames += d["formatted_filename"];
                }
                // A separator follows a resolved name unless it sits at the last SID position,
                // e.g. SIDs a,b both found give "a.pdf, b.pdf".
                if (i < fileSids.Length - 1 && d != null)
                {
                    filenames += ", ";
                }
            }
            return filenames;
        }
    }
}
