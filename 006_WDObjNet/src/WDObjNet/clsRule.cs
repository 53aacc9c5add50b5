/*
 * A rule record whose only data is its rule type.
 */
namespace WDObjNet
{
    internal class clsRule
    {
        public RuleTypes RuleType { get; set; }
    }
}
