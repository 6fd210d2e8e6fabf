/*
 * Connection states; the login function returns the current one as text.
 */
namespace MarketProject.Excel.Enums
{
    public enum ConnectionStatusEnum
    {
        Disconnected,
        Connecting,
        Connected,
        AccessDenied,
        ConnectionFailed
    }
}
