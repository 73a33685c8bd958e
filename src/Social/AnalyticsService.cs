using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TorreTor.Social
{
    [Serializable] public sealed class AnalyticsSession
    {
        public string user, startedAt, endedAt;
        /// <summary>
        /// Seconds as a double, so part-second sessions are kept.
        /// </summary>
        public double durationSeconds;
    }

    [Serializable] public sealed class AnalyticsPurchase
    {
        public string user, type, item;
        /// <summary>
        /// Crystals are the in-game currency and usd real money; one record may carry either or
        /// both.
        /// </summary>
        public int crystals; public double usd; public string createdAt;
    }

    [Serializable] public sealed class AnalyticsSignup
    {
        public string user, createdAt;
    }

    /// <summary>
    /// Computed per user; not serialised, unlike the stored records.
    /// </summary>
    public sealed class UserAnalyticsSummary
    {
        public int sessionCount;
        public double timeSpentSeconds;
        public double lifetimeValueUsd;
        public int virtualSpendCrystals;
        public int purchasedCrystals;
        public string lastSeenAt;
    }


    [Serializable] public sealed class FeedbackMessage
    {
        public string id, user, subject, message, attachmentPath, reply;
        public string createdAt, repliedAt;
    }

    [Serializable] public sealed class PollOption
    {
        public string id;
        public string label;
    }

    [Serializable] public sealed class Poll
    {
        public string id;
        public string question;
        public PollType type;
        public List<PollOption> options = new();
        /// <summary>
        /// Upper bound of a rating poll; votes store a value in ratingValue rather than an
        /// optionId.
        /// </summary>
        public int ratingMax = 5;
        public bool isActive = true;
        public string createdAt;
    }

    /// <summary>
    /// Votes link to polls and options by id strings, not by reference, so ids must stay stable
    /// once votes exist.
    /// </summary>
    [Serializable] public sealed class PollVote
    {
        public string pollId;
        public string user;
        public string optionId;
        public int ratingValue;
        public string createdAt;
    }

    [Serializable] sealed class AnalyticsStore
    {
        public List<AnalyticsSession> sessions = new();
        public List<AnalyticsPurchase> purchases = new();
        public List<AnalyticsSignup> signups = new();
        public List<FeedbackMessage> feedback = new();
        public List<Poll> polls = new();
        public List<PollVote> pollVotes = new();
        /// <summary>
        /// Defaults used only when the stored file lacks these fields, because JsonUtility keeps
        /// field initialisers for missing keys.
        /// </summary>
        public double crystalUsd = 0.0099, costRate = 0.30;
    }

    /// <summary>
    /// Sessions, purchases, sign-ups, feedback and polls for the admin dashboard, kept in one
    /// JSON file beside accounts.json. The bootstrap gives it no Initialize call, so it loads in
    /// Awake, and every change rewrites the whole file.
    /// </summary>
    public sealed class AdminAnalyticsService : MonoBehaviour
    {
        static string StorePath => Path.Combine(Application.persistentDataPath, "TorreTor", "analytics.json");
        static string Now => DateTime.UtcNow.ToString("O");
        AnalyticsStore store = new();
        /// <summary>
        /// The session StartSession opened and EndSession closes. It is not stored, so a session
        /// still open when the game quits keeps no end time or duration.
        /// </summary>
        AnalyticsSession openSession;

        void Awake()
        {
            // A missing or malformed file leaves the empty store with its default rates.
            try { if (File.Exists(StorePath)) store = JsonUtility.FromJson<AnalyticsStore>(File.ReadAllText(StorePath)) ?? store; } catch { }
        }

        /// <summary>
        /// Write failures are swallowed like the other local stores, so the dashboard keeps working
        /// from memory.
        /// </summary>
        void Save()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(StorePath)); File.WriteAllText(StorePath, JsonUtility.ToJson(store, true)); } catch { }
        }

        static DateTime When(string stamp) => DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue;

        public List<AnalyticsSession> Sessions => store.sessions;

        public void StartSession(string user)
        {
            // A session left open by a sign-in without a log-out is closed first, so its time
            // still counts.
            EndSession();
            openSession = new AnalyticsSession { user = user, startedAt = Now };
            store.sessions.Add(openSession);
            Save();
        }

        public void EndSession()
        {
            if (openSession == null) return;
            var now = DateTime.UtcNow;
            openSession.endedAt = now.ToString("O");
            openSession.durationSeconds = (now - When(openSession.startedAt)).TotalSeconds;
            openSession = null;
            Save();
        }

        public void RecordSignup(string user)
        {
            store.signups.Add(new AnalyticsSignup { user = user, createdAt = Now });
            Save();
        }

        public void RecordPurchase(string user, string type, int crystals, double usd, string item)
        {
            store.purchases.Add(new AnalyticsPurchase { user = user, type = type, crystals = crystals, usd = usd, item = item, createdAt = Now });
            Save();
        }

        /// <summary>
        /// Only ended sessions count, so one still running does not pull the mean down.
        /// </summary>
        public double AverageSessionMinutes
        {
            get
            {
                var ended = store.sessions.Where(s => !string.IsNullOrEmpty(s.endedAt)).ToList();
                return ended.Count == 0 ? 0 : ended.Average(s => s.durationSeconds) / 60.0;
            }
        }

        /// <summary>
        /// "Returned on another day": the share of users with sessions that started on two or more
        /// distinct (UTC) days.
        /// </summary>
        public double RetentionRate
        {
            get
            {
                var days = store.sessions.GroupBy(s => s.user).Select(g => g.Select(s => When(s.startedAt).Date).Distinct().Count()).ToList();
                return days.Count == 0 ? 0 : days.Count(d => d >= 2) / (double)days.Count;
            }
        }

        public int SignupsLast7Days => store.signups.Count(s => When(s.createdAt) >= DateTime.UtcNow.AddDays(-7));

        /// <summary>
        /// Sign-ups of the last 7 days against all earlier ones; with none earlier the recent count
        /// is measured against 1.
        /// </summary>
        public double WeeklyGrowth => SignupsLast7Days / (double)Math.Max(1, store.signups.Count - SignupsLast7Days);

        public int PurchaseCount => store.purchases.Count;

        /// <summary>
        /// Store spending ("marketplace_spend") and bought Crystals ("crystal_purchase") are kept
        /// apart; lifetime value is the real money of every record.
        /// </summary>
        public UserAnalyticsSummary GetUserSummary(string user)
        {
            var sessions = store.sessions.Where(s => s.user == user).ToList();
            var purchases = store.purchases.Where(p => p.user == user).ToList();
            return new UserAnalyticsSummary
            {
                sessionCount = sessions.Count,
                timeSpentSeconds = sessions.Sum(s => s.durationSeconds),
                lifetimeValueUsd = purchases.Sum(p => p.usd),
                virtualSpendCrystals = purchases.Where(p => p.type == "marketplace_spend").Sum(p => p.crystals),
                purchasedCrystals = purchases.Where(p => p.type == "crystal_purchase").Sum(p => p.crystals),
                lastSeenAt = sessions.Select(s => string.IsNullOrEmpty(s.endedAt) ? s.startedAt : s.endedAt).OrderBy(When).LastOrDefault(),
            };
        }

        public double CrystalUsd { get => store.crystalUsd; set { store.crystalUsd = value; Save(); } }
        public double CostRate { get => store.costRate; set { store.costRate = value; Save(); } }
        public double GrossRevenue => store.purchases.Sum(p => p.usd);
        public double EstimatedProfit => GrossRevenue * (1 - CostRate);

        public string ExportCsv() => WriteCsv("analytics", new[] { Csv("kind", "user", "type", "item", "time", "durationSeconds", "crystals", "usd") }
            .Concat(store.sessions.Select(s => Csv("session", s.user, "", "", s.startedAt, s.durationSeconds, "", "")))
            .Concat(store.purchases.Select(p => Csv("purchase", p.user, p.type, p.item, p.createdAt, "", p.crystals, p.usd))));

        public string ExportFeedbackCsv() => WriteCsv("feedback", new[] { Csv("id", "user", "subject", "message", "attachmentPath", "createdAt", "reply", "repliedAt") }
            .Concat(store.feedback.Select(f => Csv(f.id, f.user, f.subject, f.message, f.attachmentPath, f.createdAt, f.reply, f.repliedAt))));

        /// <summary>
        /// One row per option, or per rating value from 1 to ratingMax, with its vote count.
        /// </summary>
        public string ExportPollsCsv() => WriteCsv("polls", new[] { Csv("pollId", "question", "type", "active", "choice", "votes") }
            .Concat(store.polls.SelectMany(p => p.type == PollType.Rating
                ? Enumerable.Range(1, p.ratingMax).Select(v => Csv(p.id, p.question, p.type, p.isActive, v, GetRatingCounts(p.id).GetValueOrDefault(v)))
                : p.options.Select(o => Csv(p.id, p.question, p.type, p.isActive, o.label, GetOptionCounts(p.id).GetValueOrDefault(o.id))))));

        /// <summary>
        /// Every value is quoted, so commas, quotes and line breaks in messages stay in one cell.
        /// </summary>
        static string Csv(params object[] values) => string.Join(",", values.Select(v => "\"" + (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Replace("\"", "\"\"") + "\""));

        /// <summary>
        /// Exports go to TorreTor/Exports with a UTC time stamp in the name, so earlier exports are
        /// kept.
        /// </summary>
        static string WriteCsv(string name, IEnumerable<string> lines)
        {
            string folder = Path.Combine(Application.persistentDataPath, "TorreTor", "Exports");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".csv");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Newest first: the inbox lists the first eight and selects the first. These are the
        /// stored objects, so the admin panel sees a reply as soon as it is set.
        /// </summary>
        public List<FeedbackMessage> Feedback => store.feedback;

        public void SubmitFeedback(string user, string subject, string message, string attachmentPath)
        {
            store.feedback.Insert(0, new FeedbackMessage { id = Guid.NewGuid().ToString("N"), user = user, subject = subject, message = message, attachmentPath = attachmentPath, createdAt = Now });
            Save();
        }

        public void Reply(string feedbackId, string text)
        {
            var item = store.feedback.Find(f => f.id == feedbackId);
            if (item == null) return;
            item.reply = text;
            item.repliedAt = Now;
            Save();
        }

        public List<Poll> Polls => store.polls;

        public Poll CreatePoll(string question, PollType type, string[] options, int ratingMax)
        {
            var poll = new Poll { id = Guid.NewGuid().ToString("N"), createdAt = Now };
            if (!Fill(poll, question, type, options, ratingMax)) return null;
            store.polls.Add(poll);
            Save();
            return poll;
        }

        public Poll UpdatePoll(string pollId, string question, PollType type, string[] options, int ratingMax)
        {
            var poll = store.polls.Find(p => p.id == pollId);
            if (poll == null || !Fill(poll, question, type, options, ratingMax)) return null;
            Save();
            return poll;
        }

        /// <summary>
        /// Checks the form and writes it into the poll; an invalid form changes nothing. A question
        /// is always needed and multiple choice needs two non-blank options. Yes/No polls make
        /// their own two options because the form sends none for them. Rating stays within 2–10,
        /// as the form's label says. The form loads option k into field k, so the option in field k
        /// keeps the id of the old option k and votes for it follow an edited label.
        /// </summary>
        static bool Fill(Poll poll, string question, PollType type, string[] options, int ratingMax)
        {
            string[] fields = type == PollType.YesNo ? new[] { "Yes", "No" } : type == PollType.Rating ? new string[0] : options ?? new string[0];
            var kept = fields.Select((label, k) => (label, k)).Where(f => !string.IsNullOrWhiteSpace(f.label)).ToList();
            if (string.IsNullOrWhiteSpace(question) || type == PollType.MultipleChoice && kept.Count < 2) return false;
            var old = poll.options ?? new List<PollOption>();
            poll.question = question.Trim();
            poll.type = type;
            poll.ratingMax = Mathf.Clamp(ratingMax, 2, 10);
            poll.options = kept.Select(f => new PollOption { id = f.k < old.Count ? old[f.k].id : Guid.NewGuid().ToString("N"), label = f.label.Trim() }).ToList();
            return true;
        }

        public void SetPollActive(string pollId, bool active)
        {
            var poll = store.polls.Find(p => p.id == pollId);
            if (poll == null) return;
            poll.isActive = active;
            Save();
        }

        public void DeletePoll(string pollId)
        {
            store.polls.RemoveAll(p => p.id == pollId);
            store.pollVotes.RemoveAll(v => v.pollId == pollId);
            Save();
        }

        IEnumerable<PollVote> Votes(string pollId) => store.pollVotes.Where(v => v.pollId == pollId);

        public PollVote GetVote(string pollId, string user) => Votes(pollId).FirstOrDefault(v => v.user == user);

        /// <summary>
        /// One vote per user per poll: a new vote replaces the old. A closed poll takes no votes
        /// ("CLOSE to stop collecting votes without deleting results").
        /// </summary>
        public void SubmitVote(string pollId, string user, string optionId, int ratingValue)
        {
            var poll = store.polls.Find(p => p.id == pollId);
            if (poll == null || !poll.isActive) return;
            store.pollVotes.RemoveAll(v => v.pollId == pollId && v.user == user);
            store.pollVotes.Add(new PollVote { pollId = pollId, user = user, optionId = optionId, ratingValue = ratingValue, createdAt = Now });
            Save();
        }

        public int GetVoteCount(string pollId) => Votes(pollId).Count();

        public double GetAverageRating(string pollId)
        {
            var votes = Votes(pollId).ToList();
            return votes.Count == 0 ? 0 : votes.Average(v => v.ratingValue);
        }

        public Dictionary<int, int> GetRatingCounts(string pollId) => Votes(pollId).GroupBy(v => v.ratingValue).ToDictionary(g => g.Key, g => g.Count());

        /// <summary>
        /// Rating votes carry no option id and are left out.
        /// </summary>
        public Dictionary<string, int> GetOptionCounts(string pollId) => Votes(pollId).Where(v => v.optionId != null).GroupBy(v => v.optionId).ToDictionary(g => g.Key, g => g.Count());
    }
}
