using ExcelDna.Integration;
using MarketProject.Excel.Models;

namespace MarketProject.Excel
{
    public static class RtdLogin
    {
        #region RTD

        [ExcelFunction(Description = "Account Login", IsVolatile = true)]
        public static object Login(
            [ExcelArgument(Name = "url", Description = "Url")] string url,
            [ExcelArgument(Name = "email", Description = "User Email")] string email,
            [ExcelArgument(Name = "password", Description = "User Password")] string password
            )
        {
            // Kept in static state; the server's timer compares it with the login last used every
            // second and reconnects when it differs.
            RtdServer.loginModel = new LoginModel
            {
                Url = url,
                Email = email,
                Password = password
            };
            // XlCall.RTD method provices the COM Server Prog Id, if there is no Server, then it automatically initializes the Server
            XlCall.RTD(RtdServer.ServerProgId, null, RtdServer.loginTopicName);

            // This is the status at call time, which may still be Connecting; later changes arrive
            // through the Login topic.
            return RtdServer.connectionStatus.ToString();
        }

        #endregion
    }
}
