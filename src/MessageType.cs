/*
 * Declares four message categories for tagging messages.
 */
namespace UsbKey4Tool
{
    public enum MessageType
    {
        /// <summary>
        /// Value zero, so it is the default for an unset MessageType.
        /// </summary>
        Normal,
        Sussess,
        Alarm,
        Error
    }
}
