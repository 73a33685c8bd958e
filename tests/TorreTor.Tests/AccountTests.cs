/*
 * Exercises LocalAccountService directly against the test data folder: the seeded accounts, the
 * sign-up rules and their messages, password reset through security answers, and bans. After a
 * change a fresh service is made, and its reading the change shows that the change was written to
 * disk.
 */
using System.IO;
using TorreTor.Social;
using Xunit;

namespace TorreTor.Tests
{
    public class AccountTests : DataFolderTest
    {
        /// <summary>
        /// Three different questions, which sign-up requires.
        /// </summary>
        static readonly string[] Questions = { "First pet?", "Home town?", "Favourite food?" };

        /// <summary>
        /// Every sign-up here uses the display name Nova and the answers Rex, Oslo and Soup, so
        /// only the username, email, passwords and questions vary.
        /// </summary>
        static bool SignUp(LocalAccountService accounts, string user, string email, string password, string confirm, string[] questions, out string error) =>
            accounts.SignUp(user, "Nova", email, password, confirm, questions, new[] { "Rex", "Oslo", "Soup" }, out error);

        [Fact]
        public void SeededAccountSignsIn_AndSignUpRefusesBadForms()
        {
            var accounts = new LocalAccountService();
            // The username is trimmed and matched without case, so " builder " signs in the seeded
            // Builder account.
            Assert.True(accounts.Login(" builder ", "play123", out _));
            Assert.Equal("Crystal Builder", accounts.Current.displayName);
            Assert.False(accounts.Login("Builder", "wrong", out string wrong));
            Assert.False(accounts.Login("Nobody", "play123", out string unknown));
            // A wrong password and an unknown user give the same error text.
            Assert.Equal(wrong, unknown);

            Assert.True(SignUp(accounts, "Nova", "nova@example.com", "secret1", "secret1", Questions, out _));
            Assert.False(SignUp(accounts, "NOVA", "", "secret1", "secret1", Questions, out string error));
            Assert.Equal("That username is already being used.", error);
            Assert.False(SignUp(accounts, "Other", "Nova@Example.com", "secret1", "secret1", Questions, out error));
            Assert.Equal("That email address is already being used.", error);
            Assert.False(SignUp(accounts, "Other", "", "short", "short", Questions, out error));
            Assert.Equal("Use a password with at least 6 characters.", error);
            Assert.False(SignUp(accounts, "Other", "", "secret1", "secret2", Questions, out error));
            Assert.Equal("The two passwords do not match.", error);
            // Two equal questions among the three are refused.
            Assert.False(SignUp(accounts, "Other", "", "secret1", "secret1", new[] { "First pet?", "First pet?", "Home town?" }, out error));
            Assert.Equal("Choose three different security questions and answer all three.", error);

            // The new account is on disk: a fresh service signs it in.
            Assert.True(new LocalAccountService().Login("nova", "secret1", out _));

            // A file that can't be read is kept as it is, and a sign-up that can't be saved is refused.
            string path = DataPath("TorreTor", "accounts.json"), broken = Truncate(path);
            // Truncate returns the damaged text it left in accounts.json; the sign-up must fail,
            // and the file must still hold exactly that text.
            Assert.False(SignUp(new LocalAccountService(), "Lyra", "", "secret1", "secret1", Questions, out error));
            Assert.Equal(broken, File.ReadAllText(path));
        }

        [Fact]
        public void PasswordResetThroughSecurityAnswers()
        {
            var accounts = new LocalAccountService();
            Assert.True(SignUp(accounts, "Nova", "", "secret1", "secret1", Questions, out _));
            // Builder, an account not made through sign-up, gives null. nova gives its questions
            // back in sign-up order.
            Assert.Null(accounts.GetSecurityQuestions("Builder", out _));
            Assert.Equal(Questions, accounts.GetSecurityQuestions("nova", out _));

            // One wrong answer out of three refuses the reset.
            Assert.False(accounts.ResetPassword("Nova", new[] { "Rex", "Oslo", "Pizza" }, "newpass", "newpass", out string message));
            Assert.Equal("One or more security answers did not match.", message);
            // Answers are compared trimmed and without case.
            Assert.True(accounts.ResetPassword("Nova", new[] { " rex", "OSLO", "soup " }, "newpass", "newpass", out message));
            Assert.Equal("Password changed. You can now sign in.", message);

            // A fresh service shows the new password was saved and the old one no longer works.
            var reloaded = new LocalAccountService();
            Assert.False(reloaded.Login("Nova", "secret1", out _));
            Assert.True(reloaded.Login("Nova", "newpass", out _));
        }

        [Fact]
        public void BannedAccountIsRefused_UntilUnbanned()
        {
            var accounts = new LocalAccountService();
            // KingdomAdmin can't be banned; Builder can, and its reason is stored trimmed, as the
            // error text below shows.
            Assert.False(accounts.SetBan("KingdomAdmin", true, "x", out _));
            Assert.True(accounts.SetBan("Builder", true, " griefing ", out _));

            var reloaded = new LocalAccountService();
            Assert.False(reloaded.Login("Builder", "play123", out string error));
            Assert.Equal("This account is banned: griefing", error);
            // A refused login leaves no current account.
            Assert.Null(reloaded.Current);
            // Unbanning with a null reason lifts the ban, and Builder signs in again.
            Assert.True(reloaded.SetBan("Builder", false, null, out _));
            Assert.True(reloaded.Login("Builder", "play123", out _));
        }
    }
}
