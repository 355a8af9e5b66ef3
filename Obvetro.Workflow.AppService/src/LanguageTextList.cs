/*
 * A named collection type for LanguageText items, adding nothing to List<T>.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using Microsoft.Scripting;


namespace Obvetro.Workflow.AppService
{
    public class LanguageTextList : List<LanguageText>
	{
		public LanguageTextList() {}
	}
	
}
