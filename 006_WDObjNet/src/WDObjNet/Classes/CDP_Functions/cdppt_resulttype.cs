namespace WDObjNet
{
    /// <summary>
    /// Zero is decisionscores, so an unset value asks for decision scores.
    /// </summary>
    public enum cdppt_resulttype { cdppt_restype_decisionscores = 0, cdppt_restype_rules = 1, cdppt_restype_contributions = 2, cdppt_restype_tradeoffs = 3, cdppt_restype_sensitivitytoweights=4 } //Type of results expected by an external application
}
