/*
 * Declares an attribute that names a parent and a child object, with a Value flag that defaults to
 * true.
 */
using System;
using System.Web;

using Obvetro.Common;
using Obvetro.DataService;

namespace Obvetro.Workflow.AppService
{
    public class EndUserCanUpdate : Attribute
    {
        public string ParentObj;
        public string ChildObj;
        public bool Value = true;

        public EndUserCanUpdate()
        {
            Value = true;
        }

    }
}
