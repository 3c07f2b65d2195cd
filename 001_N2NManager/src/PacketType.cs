/*
 * Lists packet kinds; begin is declared first, so it is value zero and the default.
 */
namespace N2NManager
{
    public enum PacketType
    {
        begin, row, end,
        subscribed, unsubscribed, replacing,
        n2n_event,
        error
    }
}
