using Xunit;

namespace TorreTor.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void TitleScreenThenSignInOpensTheEditor()
        {
            Assert.True(Shows("ENTER MY KINGDOM"));
            Assert.NotNull(Sandbox);
            SignIn("Builder", "wrong");
            Assert.True(Shows("That username or password does not match."));
            SignIn();
            Assert.True(Shows("MY WORLDS"));
            Assert.Empty(Errors());
        }
    }
}
