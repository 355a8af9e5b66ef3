/*
 * Maps a mailbox monitor definition between this contract and the engine's EmailMonitor. The
 * Converter copies server, login, folder and process settings in both directions, and then
 * BaseContract.Converter handles inherited members. The two directions are not symmetric: Import
 * fills the display-only Process and TaskName members, while Export sends only ProcessSID and
 * TaskForData for those links. Flags such as Active and UseSSL, and the port, are strings passed
 * through without parsing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// Active, UseSSL and MailServerPort are strings. A value such as a port is never range-checked
    /// or converted here.
    /// </summary>
    [DataContract()]
    public class EmailMonitor : BaseContract
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Active { get; set; }
        [DataMember()]
        public string Description { get; set; }
        [DataMember()]
        public string MailServerURL { get; set; }
        [DataMember()]
        public string MailServerPort { get; set; }
        /// <summary>
        /// LoginPassword is a DataMember copied in both directions, so it is part of every
        /// serialized form of this contract.
        /// </summary>
        [DataMember()]
        public string LoginPassword { get; set; }
        [DataMember()]
        public string LoginName { get; set; }
        [DataMember()]
        public string Protocol { get; set; }
        [DataMember()]
        public string ProcessSID { get; set; }
        /// <summary>
        /// Filled from the engine's ProcessName on Import. Export does not send it, so a changed
        /// Process value is not written back; only ProcessSID is.
        /// </summary>
        [DataMember()]
        public string Process { get; set; }
        /// <summary>
        /// A non-nullable DateTime that reads DateTime.MinValue when unset. Both LaskCheckDate and
        /// LaskCheckDateF are copied on Export, unlike the created and modified ...F strings.
        /// </summary>
        [DataMember()]
        public DateTime LaskCheckDate { get; set; }
        [DataMember()]
        public string LaskCheckDateF { get; set; }
        [DataMember()]
        public string UseSSL { get; set; }
        [DataMember()]
        public string Folder { get; set; }
        [DataMember()]
        public string DestinationFolder { get; set; }
        [DataMember()]
        public string AfterProcessAction { get; set; }
        [DataMember()]
        public string TaskForData { get; set; }
        /// <summary>
        /// Like Process, TaskName is only imported. Export sends TaskForData but not this name.
        /// </summary>
        [DataMember()]
        public string TaskName { get; set; }

        public EmailMonitor() : base()
        {
        }

        /// <summary>
        /// Both methods return null for null input. They then call the base converter, which
        /// replaces any field it also sets.
        /// </summary>
        public class Converter
        {
            /// <summary>
            /// The one renamed mapping here is ProcessName on the engine side becoming Process on
            /// this contract.
            /// </summary>
            public static EmailMonitor Import(Obvetro.Workflow.AppService.EmailMonitor emailmon)
            {
                EmailMonitor c = null;

                if (emailmon != null)
                {
                    c = new EmailMonitor
                    {
                        Name = emailmon.Name,
                        Active = emailmon.Active,
                        Description = emailmon.Description,
                        AfterProcessAction = emailmon.AfterProcessAction,
                        DestinationFolder = emailmon.DestinationFolder,
                        Folder = emailmon.Folder,
                        LaskCheckDate = emailmon.LaskCheckDate,
                        LaskCheckDateF = emailmon.LaskCheckDateF,
                        LoginName = emailmon.LoginName,
                        LoginPassword = emailmon.LoginPassword,
                        MailServerURL = emailmon.MailServerURL,
                        MailServerPort = emailmon.MailServerPort,
                        Process = emailmon.ProcessName,
                        ProcessSID = emailmon.ProcessSID,
                        Protocol = emailmon.Protocol,
                        TaskForData = emailmon.TaskForData,
                        TaskName = emailmon.TaskName,
                        UseSSL = emailmon.UseSSL
                    };

                    BaseContract.Converter.Import(emailmon, c);
                }

                return c;
            }

            /// <summary>
            /// Copies every member Import does except Process and TaskName.
            /// </summary>
            public static Obvetro.Workflow.AppService.EmailMonitor Export(EmailMonitor emailmon)
            {
                Obvetro.Workflow.AppService.EmailMonitor c = null;

                if (emailmon != null)
                {
                    c = new Obvetro.Workflow.AppService.EmailMonitor
                    {
                        Name = emailmon.Name,
                        Active = emailmon.Active,
                        Description = emailmon.Description,
                        AfterProcessAction = emailmon.AfterProcessAction,
                        DestinationFolder = emailmon.DestinationFolder,
                        Folder = emailmon.Folder,
                        LaskCheckDate = emailmon.LaskCheckDate,
                        LaskCheckDateF = emailmon.LaskCheckDateF,
                        LoginName = emailmon.LoginName,
                        LoginPassword = emailmon.LoginPassword,
                        MailServerURL = emailmon.MailServerURL,
                        MailServerPort = emailmon.MailServerPort,
                        ProcessSID = emailmon.ProcessSID,
                        Protocol = emailmon.Protocol,
                        TaskForData = emailmon.TaskForData,
                        UseSSL = emailmon.UseSSL,
                    };

                    BaseContract.Converter.Export(emailmon, c);
                }

                return c;
            }
        }

        [DataContract()]
        public class List : ObjectList
        {
            /// <summary>
            /// Items is null until a caller assigns a list.
            /// </summary>
            [DataMember()]
            public List<EmailMonitor> Items { get; set; }
        }
    }
}
