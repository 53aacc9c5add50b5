namespace WDObjNet
{
    public enum cdppt_engoptions{cdppt_eos_altsSourceext=-200, cdppt_eos_outputprecision=-199}
}
