namespace TALK
{
    // State of a private conversation invitation.
    public enum privateConnectionState
    {
        NOT_CONNECTED,
        CREATE_ASKING,
        WAITING_ASNWER,
        CONNECTED,
        PARTNER_REFUSED,
        PARTNER_LEFT,
        ERROR
    }
}
