using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using Obvetro.Workflow.Compiler;
using Microsoft.Scripting;
using ExpressionEval;
using Obvetro.Workflow.DataService.Entities;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Typed list of Language returned by LanguageService.
    /// </summary>
    public class LanguageList : List<Language>
	{
		public LanguageList() {}
	}
	
}
