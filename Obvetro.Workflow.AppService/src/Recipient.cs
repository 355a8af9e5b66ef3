/*
 * A group member that also carries a condition list and a rule count; RecipientService sets
 * RuleCount whenever a query returns RULE_COUNT.
 */
namespace Obvetro.Workflow.AppService
{
    public class Recipient : GroupMember
    {
        private ConditionList _conditions;
        private int _rulecount;

        public ConditionList Conditions
        {
            get { return _conditions; }
            set { _conditions = value; }
        }

        public int RuleCount
        {
            get { return _rulecount; }
            set { _rulecount = value; }
        }
    }
}
