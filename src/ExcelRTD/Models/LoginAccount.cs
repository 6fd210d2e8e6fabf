/*
 * Email and password serialized as the JSON body of the login request.
 */
namespace MarketProject.Excel.Models
{
    public class LoginAccountModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
