/*
 * Drives the Social Plaza through the screen with GameTest's Click, Press, TypeInto and Shows.
 * Results are checked both on screen and through a fresh LocalSocialService, which reads back what
 * the UI saved. The first test covers the player directory, friend requests, direct messages,
 * invites and an admin message. The second covers forum topics with replies and live chat with
 * world visibility. The third covers feedback answered by an admin and poll voting.
 */
using System.Linq;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>The Social Plaza (J28 friends and messages, J29 forums and live chat, J31 feedback and polls), through the screen.</summary>
    public class SocialJobTests : GameTest
    {
        [Fact]
        public void BuilderFindsAFriendMessagesInvitesAndReadsTheAdminInbox()
        {
            // The admin message is sent before the builder signs in, so it is already waiting in
            // the builder's ADMIN inbox.
            SignIn("KingdomAdmin", "admin123!");
            Click("Admin —");
            TypeInto("DELETE USER", "Welcome aboard!");
            Press("SEND MESSAGE");
            Click("Log Out —");
            SignIn();
            Click("Social —");
            Assert.True(Shows("CozyFox"));
            // The filter " nova" has a leading space and lowercase letters yet still keeps
            // NovaBuilder while hiding CozyFox.
            TypeInto("SAMPLE PLAYER DIRECTORY", " nova");
            Assert.False(Shows("CozyFox"));
            Click("+ FRIEND");
            Assert.True(Shows("Friend request sent to NovaBuilder") && Shows("SENT"));
            // A new service instance reads saved state, so this proves the pending request was
            // stored, not just shown.
            Assert.True(new LocalSocialService().Directory.Single(p => p.displayName == "NovaBuilder").requestPending);

            Click("MESSAGES");
            Assert.True(Shows("ADMIN (1)") && Shows("PixelMason: Hi! Want to build something together?"));
            TypeInto("DM • PixelMason", "Hello Pixel");
            Press("SEND");
            Assert.True(Shows("You: Hello Pixel"));
            Click("INVITE HERE");
            // With no live session connected, the invite is only posted into the thread.
            Assert.True(Shows("Connect in Play Together to send it live."));

            Click("Game —");
            Click("PLAY WITH FRIENDS");
            // Inviting one friend also switches the world to Friends visibility and posts the
            // invite text into that friend's thread.
            Assert.True(Shows("Invited 1 friends to hang out!"));
            Assert.Equal(WorldVisibility.Friends, Sandbox.Visibility);
            Click("MESSAGES");
            Assert.True(Shows("You: Come hang out in my world: My First World"));
            Click("ADMIN (1)");
            // Opening the admin inbox marks the message read, so the unread label "ADMIN (1)" is
            // gone afterward.
            Assert.True(Shows("Welcome aboard!") && Shows("Administrator messages are read-only."));
            Assert.False(Shows("ADMIN (1)"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void BuilderPostsATopicRepliesAndChatsWithTheChosenVisibility()
        {
            SignIn();
            Click("Social —");
            Click("FORUMS");
            Click("+ NEW TOPIC");
            // Posting with an empty title adds nothing: the single topic is the seeded one.
            Press("POST TOPIC");
            Assert.Single(new LocalSocialService().ForumTopics);
            // The padded title is saved trimmed, as "My castle" below.
            TypeInto("CANCEL", " My castle ");
            Press("POST TOPIC");
            Assert.True(Shows("by Crystal Builder • A new discussion about My First World."));
            Click("OPEN");
            TypeInto("← FORUMS", "Looks great!");
            Press("REPLY");
            TypeInto("← FORUMS", "Thanks");
            // Return submits the second reply the same way REPLY did.
            Player.Key("return");
            Assert.True(Shows("Looks great!") && Shows("Thanks"));
            Click("← FORUMS");
            Assert.True(Shows("2 replies 2 views Latest: Now"));
            ForumTopic saved = new LocalSocialService().ForumTopics[0];
            // Three posts are the opening post plus the two replies. New topics come first, so
            // index 0 is this one.
            Assert.Equal(("My castle", 3), (saved.title, saved.posts.Count));

            Click("LIVE CHAT");
            Press("PUBLIC");
            Assert.True(Shows("Current visibility: Public"));
            // The visibility buttons write straight through to the world's Visibility.
            Press("FRIENDS");
            Assert.Equal(WorldVisibility.Friends, Sandbox.Visibility);
            TypeInto("LOCAL COMMUNITY CHAT", "Hello plaza");
            Player.Key("return");
            Assert.True(Shows("You: Hello plaza"));
            Assert.Equal("Hello plaza", new LocalSocialService().CommunityMessages.Last().text);
            Assert.Empty(Errors());
        }

        [Fact]
        public void BuilderSendsFeedbackSeesTheReplyAndVotesOncePerPoll()
        {
            // Poll setup: only options 0 and 1, "Pirates" and "Space", are pressed or counted in
            // this test.
            var poll = Analytics.CreatePoll("Next theme?", PollType.MultipleChoice, new[] { "Pirates", "Space", "", "" }, 5);
            // Another user's vote for Space makes the count start at 1, so totals include it.
            Analytics.SubmitVote(poll.id, "Nova", poll.options[1].id, 0);
            SignIn();
            Click("Social —");
            Click("FEEDBACK & SUPPORT");
            Press("SEND FEEDBACK");
            Assert.True(Shows("Write a message first."));
            Assert.Empty(Analytics.Feedback);
            TypeInto("SUBJECT", "Castle ideas");
            // The message box is picked as the first textarea on screen rather than by a label.
            Player.Type(Display.Controls().First(c => c.Kind == "textarea"), "Please add drawbridges.");
            Press("SEND FEEDBACK");
            Assert.True(Shows("Feedback sent. Thank you!") && Shows("Castle ideas Please add drawbridges. Awaiting reply"));
            Analytics.Reply(Analytics.Feedback[0].id, "Drawbridges are coming!");
            // One frame lets the screen redraw with the admin's reply.
            Player.Frames(1);
            Assert.True(Shows("ADMIN: Drawbridges are coming!"));

            Click("📊 POLLS");
            Press("Pirates");
            Assert.True(Shows("2 votes total"));
            Press("Space");
            // The total stays 2 while Space reaches 2. The builder's one vote moved from Pirates
            // to Space (Pirates 1→0, Space 1→2) instead of being added.
            Assert.True(Shows("2 votes total"));
            Assert.Equal(2, Analytics.GetOptionCounts(poll.id)[poll.options[1].id]);
            Analytics.SetPollActive(poll.id, false);
            Player.Frames(1);
            Assert.True(Shows("○ CLOSED"));
            // Once the poll is closed, it no longer offers its options as buttons.
            Assert.DoesNotContain(Display.Controls(), c => c.Kind == "button" && c.Text == "Space");
            Assert.Empty(Errors());
        }
    }
}
