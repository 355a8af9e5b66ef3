using System;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService.FormBuilder
{
    public class QuestionLineItemColumn : BaseObject
    {
        public class QuestionLineItemColumnService : BaseService
        {
            public QuestionLineItemColumnService(Token t) : base(t) { }
        }
    }

    public class QuestionLineItemColumnList : List<QuestionLineItemColumn>
    {
    }
}
