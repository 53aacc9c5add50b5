/*
 * Rule kinds: SimpleRule is 0 and IfThenRule is 1.
 */
namespace WDObjNet
{
    enum RuleTypes { SimpleRule = 0, IfThenRule = 1, }
}
