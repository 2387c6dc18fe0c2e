/*
 * Delegate types for change notifications. Each takes a single event-args object and returns
 * nothing, so a handler gets no separate sender argument and cannot report anything back.
 */
namespace Minotra.CCT
{
    public delegate void AddressPropertyEventHandler(AddressPropertyEventArgs e);

    public delegate void AddressStateEventHandler(AddressStateEventArgs e);

    public delegate void ConnectionPropertyEventHandler(ConnectionPropertyEventArgs e);

    public delegate void ConnectionStateEventHandler(ConnectionStateEventArgs e);

    public delegate void ContactPropertyEventHandler(ContactPropertyEventArgs e);

    public delegate void ContactScopeEventHandler(ContactScopeEventArgs e);

    public delegate void ForcedAnswerEventHandler(ForcedAnswerEventArgs e);
}
