using System;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService.FormBuilder
{
    public class QuestionAttribute : BaseObject
    {
    }

    public class QuestionAttributeList : List<QuestionAttribute>
    {
    }

    public class QuestionAttributeService : BaseService
    {
        public QuestionAttributeService(Token t) : base(t) { }
    }
}
