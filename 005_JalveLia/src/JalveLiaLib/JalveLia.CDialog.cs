using JalveLia.DotNetHelpers;

namespace JalveLia.Dialog
{
    /// <summary>
    /// Button sets for a message dialog. Members take implicit values 0 to 3 in declaration order,
    /// so inserting one shifts every later value.
    /// </summary>
    internal enum TLannenoMsgButtonGroup
    {
        /// <summary>
        /// Mesage with OK button.
        /// </summary>
        OK,
        /// <summary>
        /// Message with OK and Cancel buttons.
        /// </summary>
        OKCancel,
        /// <summary>
        /// Message with Yes, No or Cancel button.
        /// </summary>
        YesNoCancel,
        /// <summary>
        /// Message with Yes and No buttons.
        /// </summary>
        YesNo
    }

    /// <summary>
    /// Message type.
    /// </summary>
    public enum TMsgDlgType
    {
        /// <summary>
        /// Confirm message for yes/no choices.
        /// </summary>
        mtConfirmation,
        /// <summary>
        /// Information message.
        /// </summary>
        mtInformation,
        /// <summary>
        /// Warning message.
        /// </summary>
        mtWarning,
        /// <summary>
        /// Error message.
        /// </summary>
        mtError
    }

}
