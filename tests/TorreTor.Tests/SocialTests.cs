/*
 * Checks that LocalSocialService keeps a direct message and a forum reply across a restart. One
 * instance writes through SendDirect, OpenForumTopic and ReplyToForumTopic, then a second instance
 * reads everything back from DataFolderTest's data folder.
 */
using System.Linq;
using TorreTor.Social;
using Xunit;

namespace TorreTor.Tests
{
    public class SocialTests : DataFolderTest
    {
        [Fact]
        public void DirectMessageAndForumReplySurviveRestart()
        {
            var friend = new FriendProfile { id = "nova", displayName = "NovaBuilder", online = true };
            var social = new LocalSocialService();
            // The padded text is stored trimmed, as the thread check below expects.
            social.SendDirect(friend, "  Hello there ");
            ForumTopic topic = social.ForumTopics[0];
            social.OpenForumTopic(topic);
            social.ReplyToForumTopic(topic, "Builder", "Thanks!");

            var reloaded = new LocalSocialService();
            var thread = reloaded.GetDirectMessages(friend);
            // The thread starts with a seeded message from the friend, then the sent one under
            // "You".
            Assert.Equal(new[] { "NovaBuilder", "You" }, thread.Select(m => m.sender));
            Assert.Equal("Hello there", thread[1].text);
            ForumTopic saved = reloaded.ForumTopics[0];
            Assert.Equal("Welcome to the Community Workshop", saved.title);
            Assert.Equal(new[] { "Kingdom Guide", "Builder" }, saved.posts.Select(p => p.author));
            Assert.Equal(1, saved.replies);
            Assert.Equal(2, saved.views);
        }
    }
}
