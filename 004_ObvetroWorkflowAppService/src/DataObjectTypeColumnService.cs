using System;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class DataObjectTypeColumnList : List<DataObjectTypeColumn>
    {
    }

    public class DataObjectTypeColumnService : BaseService
    {
        public DataObjectTypeColumnService(Token t) : base(t) { }
    }
}
