using System;
using System.Collections.Generic;
using UnityEngine;
using TorreTor.Multiplayer;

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
}
