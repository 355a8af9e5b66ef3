/*
 * A named collection type for Language items that LanguageService returns.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using Microsoft.Scripting;


namespace Obvetro.Workflow.AppService
{
    public class LanguageList : List<Language>
	{
		public LanguageList() {}
	}
	
}
