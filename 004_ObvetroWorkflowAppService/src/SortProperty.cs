using System;

namespace Obvetro.Workflow.AppService
{
    public class SortProperty
    {
    }
}
