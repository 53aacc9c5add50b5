/*
 * Engine option IDs from -200 to -197, stored as modelTopicID by EMDSParameter_CDP.
 */
namespace WDObjNet
{
    public enum cdppt_engoptions{cdppt_eos_altsSourceext=-200, cdppt_eos_outputprecision=-199, cdppt_enginft_option_context_sensitive=-198, cdppt_enginft_option_phantoms_suppressed=-197}
}
