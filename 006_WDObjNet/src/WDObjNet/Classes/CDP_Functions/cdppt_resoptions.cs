namespace WDObjNet
{
    public enum cdppt_resoptions {cdppt_ros_contributions_TargetBlock =1, cdppt_ros_contributions_SourceLevelID =2, cdppt_ros_tradeoffs_HBlockID=10} 
}
