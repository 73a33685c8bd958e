using System.Linq;

namespace TorreTor.Social
{
    public static partial class CloudWorldService
    {
        /// <summary>
        /// Passwords: 8-30 chars with an upper-case letter, a lower-case letter, a digit and a
        /// symbol (any character that is neither letter nor digit), as the sign-up message says.
        /// </summary>
        public static bool IsValidPassword(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 30) return false;
            return password.Any(char.IsUpper) && password.Any(char.IsLower) && password.Any(char.IsDigit)
                && password.Any(c => !char.IsLetterOrDigit(c));
        }
    }
}
