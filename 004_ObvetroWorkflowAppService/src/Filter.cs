using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obvetro.Workflow.AppService
{
    [DataContract]
    public class Filter
    {
    }

    [DataContract]
    public class FilterData
    {
    }

    public static class FilterService
    {
    }
}
