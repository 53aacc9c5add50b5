/*
 * Parameter kind; each EMDSParameter_CDP constructor sets one of these three.
 */
namespace WDObjNet
{
    public enum cdpparamtypes { cdppt_mappingtable = 0, cdppt_engineoptions = 1, cdppt_resultsoptions = 2 }
}
