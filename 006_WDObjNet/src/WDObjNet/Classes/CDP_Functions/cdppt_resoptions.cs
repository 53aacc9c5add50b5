/*
 * Result option IDs that EMDSParameter_CDP casts into modelTopicID. The values skip 3 to 9.
 */
namespace WDObjNet
{
    public enum cdppt_resoptions {cdppt_ros_contributions_TargetBlock =1, cdppt_ros_contributions_SourceLevelID =2, cdppt_ros_tradeoffs_HBlockID=10, cdppt_retft_option_block_indicators_included=11, cdppt_retft_option_decision_scores_included=12, cdppt_retft_option_max_hierarchic_level=13} 
}
