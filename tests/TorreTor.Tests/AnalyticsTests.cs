/*
 * Tests AdminAnalyticsService directly, as a component on a fresh GameObject, keeping sessions,
 * signups, purchases, feedback and polls. Some tests seed analytics.json under the data folder
 * before the service starts; Engine.Reset followed by NewService acts as a restart, showing which
 * values are kept on disk. The tests cover poll validation and voting rules, figures derived from
 * stored sessions and signups, purchase summaries and revenue, and feedback replies together with
 * the CSV exports.
 */
using System;
using System.IO;
using System.Linq;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>The admin analytics store (sessions, purchases, feedback, polls) and the notifications list.</summary>
    public sealed class AnalyticsTests : DataFolderTest
    {
        static AdminAnalyticsService NewService() => new GameObject("x").AddComponent<AdminAnalyticsService>();

        [Fact]
        public void PollFormIsValidatedYesNoMakesItsOptionsRatingIsClampedAndEditsKeepOptionIds()
        {
            var analytics = NewService();
            string[] blanks = { "", " ", "", "" };
            // CreatePoll answers null for a refused form: here only one option is non-blank.
            Assert.Null(analytics.CreatePoll("Next theme?", PollType.MultipleChoice, new[] { "Pirates", "", " ", "" }, 5));
            Assert.Null(analytics.CreatePoll(" ", PollType.YesNo, blanks, 5));
            // Yes / No makes its own two options and ignores the fields given.
            Assert.Equal(new[] { "Yes", "No" }, analytics.CreatePoll("More lava?", PollType.YesNo, blanks, 5).options.Select(o => o.label));
            // The rating maximum is clamped: 0 becomes 2 and 50 becomes 10.
            Assert.Equal(2, analytics.CreatePoll("Rate it", PollType.Rating, blanks, 0).ratingMax);
            Assert.Equal(10, analytics.CreatePoll("Rate it", PollType.Rating, blanks, 50).ratingMax);

            var poll = analytics.CreatePoll("Next theme?", PollType.MultipleChoice, new[] { "Pirates", "", "Space", "" }, 5);
            // Blank fields are dropped and the remaining options keep their order.
            Assert.Equal(new[] { "Pirates", "Space" }, poll.options.Select(o => o.label));
            string spaceId = poll.options[1].id;
            analytics.SubmitVote(poll.id, "Builder", spaceId, 0);
            // The form loads the stored options into its first fields; relabelling keeps the id and the vote.
            Assert.Same(poll, analytics.UpdatePoll(poll.id, "Next theme?", PollType.MultipleChoice, new[] { "Pirates", "Outer space", "Jungle", "" }, 5));
            Assert.Equal(spaceId, poll.options[1].id);
            Assert.Equal(1, analytics.GetOptionCounts(poll.id)[spaceId]);
            // An invalid edit changes nothing.
            Assert.Null(analytics.UpdatePoll(poll.id, "Next theme?", PollType.MultipleChoice, new[] { "Pirates", "", "", "" }, 5));
            // The refused edit leaves the three options of the earlier valid edit: Pirates, Outer
            // space and Jungle.
            Assert.Equal(3, poll.options.Count);
        }

        [Fact]
        public void EachUserHasOneVotePerPollAndClosedOrDeletedPollsTakeNoVotes()
        {
            var analytics = NewService();
            var choice = analytics.CreatePoll("Colour?", PollType.MultipleChoice, new[] { "Red", "Blue", "", "" }, 5);
            analytics.SubmitVote(choice.id, "Builder", choice.options[0].id, 0);
            // A second vote by the same user replaces the first, so Red ends with no entry at all
            // rather than a zero.
            analytics.SubmitVote(choice.id, "Builder", choice.options[1].id, 0);
            analytics.SubmitVote(choice.id, "Nova", choice.options[1].id, 0);
            Assert.Equal(2, analytics.GetVoteCount(choice.id));
            Assert.Equal(choice.options[1].id, analytics.GetVote(choice.id, "Builder").optionId);
            Assert.False(analytics.GetOptionCounts(choice.id).ContainsKey(choice.options[0].id));

            var rating = analytics.CreatePoll("Rate the map", PollType.Rating, new string[4], 5);
            analytics.SubmitVote(rating.id, "Builder", null, 5);
            analytics.SubmitVote(rating.id, "Nova", null, 2);
            // Nova's 2 is replaced by 4, so the average is (5 + 4) / 2 = 4.5 and only ratings 4
            // and 5 have counts.
            analytics.SubmitVote(rating.id, "Nova", null, 4);
            Assert.Equal(4.5, analytics.GetAverageRating(rating.id));
            Assert.Equal(new[] { 4, 5 }, analytics.GetRatingCounts(rating.id).Keys.OrderBy(k => k));

            analytics.SetPollActive(rating.id, false);
            // A closed poll ignores the vote, so the count stays at 2.
            analytics.SubmitVote(rating.id, "Kai", null, 1);
            Assert.Equal(2, analytics.GetVoteCount(rating.id));
            analytics.DeletePoll(rating.id);
            // Deleting a poll removes its votes as well.
            Assert.Equal(0, analytics.GetVoteCount(rating.id));
            Assert.DoesNotContain(rating, analytics.Polls);
        }

        [Fact]
        public void StoredSessionsGiveRetentionAverageAndGrowthAndANewSessionGetsItsDuration()
        {
            string Day(int daysAgo) => DateTime.UtcNow.AddDays(-daysAgo).ToString("O");
            // No crystalUsd/costRate keys: the defaults must survive loading.
            Directory.CreateDirectory(DataPath("TorreTor"));
            // Four sessions, one still open, and three signups dated by days before now; the
            // expected 10 minutes fits (600 + 1200 + 0) / 3 seconds, the three ended sessions, and
            // 1 signup in the last week against 2 older ones fits a growth of 0.5.
            File.WriteAllText(DataPath("TorreTor", "analytics.json"),
                "{\"sessions\":[" +
                $"{{\"user\":\"Builder\",\"startedAt\":\"{Day(30)}\",\"endedAt\":\"{Day(30)}\",\"durationSeconds\":600}}," +
                $"{{\"user\":\"Builder\",\"startedAt\":\"{Day(20)}\",\"endedAt\":\"{Day(20)}\",\"durationSeconds\":1200}}," +
                $"{{\"user\":\"Nova\",\"startedAt\":\"{Day(20)}\",\"endedAt\":\"{Day(20)}\",\"durationSeconds\":0}}," +
                $"{{\"user\":\"Nova\",\"startedAt\":\"{Day(20)}\"}}]," +
                $"\"signups\":[{{\"user\":\"Kai\",\"createdAt\":\"{Day(1)}\"}},{{\"user\":\"Builder\",\"createdAt\":\"{Day(30)}\"}},{{\"user\":\"Nova\",\"createdAt\":\"{Day(40)}\"}}]}}");
            var analytics = NewService();
            Assert.Equal(0.5, analytics.RetentionRate);
            Assert.Equal(10, analytics.AverageSessionMinutes, 6);
            Assert.Equal(1, analytics.SignupsLast7Days);
            Assert.Equal(0.5, analytics.WeeklyGrowth);
            Assert.Equal(0.0099, analytics.CrystalUsd);
            Assert.Equal(0.30, analytics.CostRate);

            // EndSession before any StartSession adds nothing and leaves the stored open session
            // as it is.
            analytics.EndSession();
            Assert.Equal(4, analytics.Sessions.Count);
            analytics.StartSession("Kai");
            analytics.EndSession();
            // A second EndSession changes nothing, so the last session is still Kai's, ended
            // within a minute.
            analytics.EndSession();
            var session = analytics.Sessions.Last();
            Assert.Equal("Kai", session.user);
            Assert.NotNull(session.endedAt);
            Assert.InRange(session.durationSeconds, 0, 60);
            // The user summary takes the last seen time from the end of the user's latest session.
            Assert.Equal(session.endedAt, analytics.GetUserSummary("Kai").lastSeenAt);
        }

        [Fact]
        public void UserSummarySplitsStoreSpendFromBoughtCrystalsAndRevenueUsesTheSavedCostRate()
        {
            var analytics = NewService();
            analytics.RecordPurchase("Builder", "crystal_purchase", 100, .99, "100 Crystal prototype pack");
            analytics.RecordPurchase("Builder", "marketplace_spend", 75, 0, "Cozy Crystal Cottage");
            analytics.RecordPurchase("Builder", "gift_card", 0, 10, "$10.00 digital gift card prototype");
            analytics.RecordPurchase("Nova", "crystal_purchase", 100, .99, "100 Crystal prototype pack");
            var summary = analytics.GetUserSummary("Builder");
            // Bought crystals and marketplace spending are kept apart, and lifetime value adds
            // only money: 0.99 + 0 + 10 = 10.99.
            Assert.Equal(100, summary.purchasedCrystals);
            Assert.Equal(75, summary.virtualSpendCrystals);
            Assert.Equal(10.99, summary.lifetimeValueUsd, 6);
            // An unknown user gets an empty summary rather than an error.
            Assert.Equal(0, analytics.GetUserSummary("Nobody").sessionCount);
            Assert.Equal(4, analytics.PurchaseCount);

            analytics.CostRate = 0.5;
            // Gross revenue adds every purchase's money, 0.99 + 10 + 0.99 = 11.98, and with a cost
            // rate of 0.5 the profit is 5.99.
            Assert.Equal(11.98, analytics.GrossRevenue, 6);
            Assert.Equal(5.99, analytics.EstimatedProfit, 6);
            // The reset and new service show the changed cost rate was written to disk.
            Engine.Reset();
            Assert.Equal(0.5, NewService().CostRate);
        }

        [Fact]
        public void FeedbackIsNewestFirstAndAReplyIsStoredForTheNextStartAndInTheCsvExports()
        {
            var analytics = NewService();
            analytics.SubmitFeedback("Builder", "Idea", "More trees, please", null);
            analytics.SubmitFeedback("Builder", "BUG: door", "Stuck, \"badly\", at the door", "/tmp/shot.png");
            // Newest first: the second submission is at index 0, so index 1 is Idea.
            Assert.Equal("BUG: door", analytics.Feedback[0].subject);
            analytics.Reply(analytics.Feedback[1].id, "Planted!");

            // After the restart the reply and its time are read back from disk.
            Engine.Reset();
            analytics = NewService();
            var idea = analytics.Feedback.Single(f => f.subject == "Idea");
            Assert.Equal("Planted!", idea.reply);
            Assert.NotNull(idea.repliedAt);

            var poll = analytics.CreatePoll("More lava?", PollType.YesNo, new string[4], 5);
            analytics.SubmitVote(poll.id, "Builder", poll.options[0].id, 0);
            analytics.StartSession("Builder");
            analytics.RecordPurchase("Builder", "crystal_purchase", 100, .99, "pack");
            string feedbackCsv = File.ReadAllText(analytics.ExportFeedbackCsv());
            // Fields are quoted, and quotes inside a field are doubled.
            Assert.Contains("\"Stuck, \"\"badly\"\", at the door\"", feedbackCsv);
            Assert.Contains("\"Planted!\"", feedbackCsv);
            Assert.Contains("\"More lava?\",\"YesNo\",\"True\",\"Yes\",\"1\"", File.ReadAllText(analytics.ExportPollsCsv()));
            string csv = analytics.ExportCsv();
            // ExportCsv returns the path of the written file, inside the game's data folder.
            Assert.StartsWith(DataPath("TorreTor"), csv);
            Assert.Equal(3, File.ReadAllLines(csv).Length);
        }
    }
}
