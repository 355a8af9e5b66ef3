/*
 * Defines the result record a batch run reports (success flag, exceptions, start and optional end
 * time, queries run) and a base class whose virtual Execute takes an untyped argument list.
 */
namespace Obvetro.Workflow.AppService.Batch
{
    using System;
    using System.Collections.Generic;

    public class BatchExeResponse
    {
        public Boolean Success { get; set; }
        public List<Exception> Exceptions { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public List<string> QueriesExecuted { get; set; }
    }

    public class BatchBase
    {
        /// <summary>
        /// Subclasses override this; the base version returns null, so callers of a batch that does
        /// not override it get no response object.
        /// </summary>
        public virtual BatchExeResponse Execute(params object[] exeParams)
        {
            return null;
        }
    }
}
