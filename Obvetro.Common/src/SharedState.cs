using System;

namespace Obvetro.Common
{
    /// <summary>
    /// Context of the task step being run, for task plug-ins called from its script: the task
    /// engine sets it before each script line (TaskEngine.ExecTaskInEngine). Per thread, since
    /// one engine runs many tasks at once.
    /// </summary>
    public static class SharedState
    {
        [ThreadStatic]
        private static string _tenant;

        [ThreadStatic]
        private static string _processTaskSid;

        [ThreadStatic]
        private static string _instanceSid;

        /// <summary>
        /// Tenant id (DataID) of the running task.
        /// </summary>
        public static string Tenant
        {
            get { return _tenant; }
            set { _tenant = value; }
        }

        /// <summary>
        /// SID of the process task being run.
        /// </summary>
        public static string ProcessTaskSid
        {
            get { return _processTaskSid; }
            set { _processTaskSid = value; }
        }

        /// <summary>
        /// SID of the instance (request) the task belongs to.
        /// </summary>
        public static string InstanceSid
        {
            get { return _instanceSid; }
            set { _instanceSid = value; }
        }
    }
}
