namespace Time.NETConnector.Api.WS.Args
{
    public enum NotificationType
    {
        ENTITY_UPDATE, ENTITY_ADD, ENTITY_DELETE, BULK_ADD, BULK_DELETE, UNDEFINED
    }
}
