/*
 * Provides shared logging for the synch classes: a per-instance XML summary log, a detail log kept
 * in memory, and a plain-text message log. The detail log and the message log both stay empty
 * unless LogMode is "Full", and the detail log's contents are appended to the summary entry when a
 * run ends.
 */
using Obvetro.Workflow.AppService;
using System;
using System.DirectoryServices;
using System.Text;

namespace Obvetro.Workflow.ADSynchService {
    internal class SynchBase
    {
        public Token t;
        private string logMode = string.Empty;
        private string detailLog = string.Empty;
        private Token.SecurityService secService = new Token.SecurityService();      

        public SynchBase() { }
        
        public string LogMode { get { return detailLog; } set { detailLog = value; } }
        public string DetailLog { get { return logMode; } set { logMode = value; } }
        /// <summary>
        /// Adds the entry to &lt;DataID&gt;_sync_log.xml in the application's base directory,
        /// creating the file with an empty synclog root on first use. The entry is parsed as the
        /// inner XML of a new entry element and prepended, so the newest entry comes first; if
        /// parsing or file access fails, the error is logged and the file is left unchanged. The
        /// input is returned as is.
        /// </summary>
        public static string LogToFile(Token t, string logentry)
        {
            try
            {
                string fn = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, t.DataID + "_sync_log.xml");
                if (!System.IO.File.Exists(fn))
                {
                    System.Xml.XmlTextWriter xtw = new System.Xml.XmlTextWriter(fn, System.Text.Encoding.UTF8);
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement("synclog");
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Close();

                }
                System.Xml.XmlDocument d = new System.Xml.XmlDocument();
                d.Load(fn);
                System.Xml.XmlElement e = d.CreateElement("entry");
                e.InnerXml = logentry;
                d.SelectSingleNode("//synclog").PrependChild(e);
                d.Save(fn);
            }
            catch (Exception ex)
            {
                new AppService.BaseService(t).LogError(ex);

            }
            return logentry;
        }
        /// <summary>
        /// Wraps a value in a CDATA section, with a space on each side, so characters such as &lt;
        /// and &amp; stay text in the detail log.
        /// </summary>
        public string CommentXML(string value)
        {
            return "<![CDATA[ " + value + " ]]>";
        }
        public void AppendDetailLog(string msg)
        {
            if (this.LogMode == "Full")
                this.DetailLog = this.DetailLog + msg;
        }
        /// <summary>
        /// Opens sync_messages.log in the base directory, appends one line and closes it on each
        /// call, only in Full mode.
        /// </summary>
        public void LogMessage(string msg)
        {
            if (this.LogMode == "Full")
            {
                System.IO.StreamWriter l = new System.IO.StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sync_messages.log"), true);
                l.WriteLine(msg);
                l.Close();
            }
        }
    }

    public enum GroupTestMode
    {
        MemberOf,
        IsMember
    }

   
}
