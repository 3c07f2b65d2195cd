/*
 * Lists three one-letter message kinds, each given a readable Description attribute.
 */
namespace N2NManager
{
    using System.ComponentModel;

    public enum MessageType
    {
        [Description("Read")]
        r, 
        [Description("Write")]
        w,
        [Description("Subscription")]
        s
    }
}
