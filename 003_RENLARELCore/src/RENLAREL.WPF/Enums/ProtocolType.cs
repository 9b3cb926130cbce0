namespace RENLAREL.Core.Enums
{
    /// <summary>
    /// Protocol of the RENLAREL web application's URL.
    /// </summary>
    public enum ProtocolType
    {
        Http,
        Https
    }
}
