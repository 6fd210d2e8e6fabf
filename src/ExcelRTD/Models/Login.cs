/*
 * Login parameters with a field-by-field ordering. The server keeps a copy and compares it with
 * the current parameters each second, reconnecting when they differ.
 */
using System;

namespace MarketProject.Excel.Models
{
    public class LoginModel: IComparable<LoginModel>
    {
        public string Url { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// Compares Url, then Email, then Password, stopping at the first difference, so 0 means
        /// all three match; a null other throws.
        /// </summary>
        public int CompareTo(LoginModel other)
        {
            var compare = Url.CompareTo(other.Url);
            if (compare != 0)
                return compare;

            compare = Email.CompareTo(other.Email);
            if (compare != 0)
                return compare;

            compare = Password.CompareTo(other.Password);
            if (compare != 0)
                return compare;

            return 0;
        }
    }
}
