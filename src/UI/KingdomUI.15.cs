/*
 * Draws the social panels with Unity's immediate-mode GUI: a forum with a topic list and a
 * single-topic thread, world visibility with a local chat, Relay multiplayer controls with lobbies
 * and session chat, a feedback form with replies, and polls. Each method lays out its controls and
 * handles their clicks in the same pass, reading and writing the class's fields for text,
 * selection and scroll positions so they persist between passes. The forum and feedback panels
 * share socialScroll, and the community and multiplayer chats share chatScroll. Polls are measured
 * with PollCardHeight first, then drawn by DrawPollCard, which uses DrawPollOptionRow for each bar
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Has two modes chosen by selectedForumTopic: when it is set, the thread view with the
        /// reply box is drawn and the method returns early; when it is null, the searchable topic
        /// list and the optional new-topic form are drawn.
        /// </summary>
        private void DrawForums(float left, float width)
        {
            float cardW = width - 40f;
            if (selectedForumTopic != null)
            {
                // Clearing the selection and returning at once means the rest of the thread view
                // is skipped this pass, and the list shows on the next one.
                if (GUI.Button(new Rect(left + 20, 214, 100, 34), new GUIContent("← FORUMS", "Back — return to the forum topic list."))) { selectedForumTopic = null; return; }
                GUI.Label(new Rect(left + 132, 210, cardW - 112, 46), selectedForumTopic.title, new GUIStyle(title) { fontSize = 16, wordWrap = true });
                // A topic whose posts list is null is shown as having no posts, so the loop and
                // the content height still work.
                var posts = selectedForumTopic.posts ?? new List<ForumPost>();
                // Each post takes 86 pixels with a minimum content height of 260, so five posts
                // give 430 and one post still gives 260.
                socialScroll = GUI.BeginScrollView(new Rect(left + 20, 264, cardW, Screen.height - 382), socialScroll, new Rect(0, 0, cardW - 24, Mathf.Max(260, posts.Count * 86)));
                for (int i = 0; i < posts.Count; i++)
                {
                    var post = posts[i];
                    GUI.Box(new Rect(0, i * 86, cardW - 28, 76), GUIContent.none, card);
                    GUI.Label(new Rect(12, i * 86 + 8, cardW - 60, 18), post.author + "  •  " + post.createdAt, small);
                    GUI.Label(new Rect(12, i * 86 + 30, cardW - 60, 38), post.text, new GUIStyle(small) { wordWrap = true });
                }
                GUI.EndScrollView();
                // The Enter check reads the event before the text field is drawn, so it sees the
                // key press as it arrived; whitespace-only text never counts as an Enter send.
                bool sendReply = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && !string.IsNullOrWhiteSpace(forumReply);
                forumReply = GUI.TextField(new Rect(left + 20, Screen.height - 98, cardW - 114, 38), forumReply);
                if (GUI.Button(new Rect(left + 20 + cardW - 104, Screen.height - 98, 104, 38), new GUIContent("REPLY", "Reply — posts your message to this topic.")) || sendReply)
                {
                    social.ReplyToForumTopic(selectedForumTopic, accounts.Current.displayName, forumReply);
                    notifications.Add("Forum reply posted", selectedForumTopic.title, "FORUM");
                    // Use() marks the Enter key as handled so no later control in this pass reacts
                    // to the same key press.
                    forumReply = ""; if (sendReply) Event.current.Use();
                }
                return;
            }
            GUI.Label(new Rect(left + 20, 214, cardW, 22), "COMMUNITY FORUM • SHARE WORK • ASK FOR FEEDBACK", small);
            forumSearch = GUI.TextField(new Rect(left + 20, 242, cardW - 138, 36), forumSearch);
            // One button toggles the new-topic form; its label and tooltip follow the current
            // mode, so the same spot reads CANCEL while the form is open.
            if (GUI.Button(new Rect(left + 20 + cardW - 128, 242, 128, 36), new GUIContent(newTopicMode ? "CANCEL" : "+ NEW TOPIC", newTopicMode ? "Cancel — discard the new topic." : "New Topic — start a new discussion."))) newTopicMode = !newTopicMode;
            // y is the running top edge of the topic list; the open form pushes it down by 94
            // pixels.
            float y = 290;
            if (newTopicMode)
            {
                GUI.Box(new Rect(left + 20, y, cardW, 82), GUIContent.none, card);
                newTopicTitle = GUI.TextField(new Rect(left + 32, y + 12, cardW - 140, 34), newTopicTitle);
                // The click is evaluated first, and a blank or whitespace-only title makes the
                // click do nothing.
                if (GUI.Button(new Rect(left + 20 + cardW - 128, y + 12, 116, 34), new GUIContent("POST TOPIC", "Post Topic — publishes your new discussion to World Showcase.")) && !string.IsNullOrWhiteSpace(newTopicTitle))
                {
                    // Every new topic goes to the World Showcase board with zero replies and one
                    // view, and its preview names the currently open world.
                    social.AddForumTopic(new ForumTopic { board = "World Showcase", title = newTopicTitle.Trim(), author = accounts.Current.displayName, preview = "A new discussion about " + sandbox.CurrentWorldName + ".", replies = 0, views = 1, lastActivity = "Now" });
                    // Posting clears the title and closes the form so the list moves back up to y
                    // = 290.
                    notifications.Add("Topic posted", newTopicTitle.Trim(), "FORUM"); newTopicTitle = ""; newTopicMode = false;
                }
                GUI.Label(new Rect(left + 32, y + 52, cardW - 24, 20), "Posts go to World Showcase in this prototype.", small); y += 94;
            }
            // The search is a case-insensitive substring match on title or board; FindAll builds a
            // new list, while an empty search uses ForumTopics itself.
            var topics = string.IsNullOrWhiteSpace(forumSearch) ? social.ForumTopics : social.ForumTopics.FindAll(t => t.title.IndexOf(forumSearch, StringComparison.OrdinalIgnoreCase) >= 0 || t.board.IndexOf(forumSearch, StringComparison.OrdinalIgnoreCase) >= 0);
            // Each topic card takes 96 pixels with at least 350 of content, and the view stretches
            // to 20 pixels above the screen bottom.
            socialScroll = GUI.BeginScrollView(new Rect(left + 20, y, cardW, Screen.height - y - 20), socialScroll, new Rect(0, 0, cardW - 24, Mathf.Max(350, topics.Count * 96)));
            var cardInner = cardW - 28f;
            for (int i = 0; i < topics.Count; i++)
            {
                var topic = topics[i];
                float yy = i * 96;
                GUI.Box(new Rect(0, yy, cardInner, 86), GUIContent.none, card);
                GUI.Label(new Rect(12, yy + 8, cardInner - 140, 18), (topic.pinned ? "📌 " : "") + topic.board.ToUpperInvariant(), small);
                GUI.Label(new Rect(12, yy + 28, cardInner - 140, 22), topic.title, new GUIStyle(small) { fontSize = 13, wordWrap = true });
                GUI.Label(new Rect(12, yy + 53, cardInner - 150, 22), "by " + topic.author + " • " + topic.preview, new GUIStyle(small) { fontSize = 10, wordWrap = true });
                GUI.Box(new Rect(cardInner - 118, yy + 10, 110, 62), string.Format("{0} replies\n{1} views\nLatest: {2}", topic.replies, topic.views, topic.lastActivity), card);
                if (GUI.Button(new Rect(cardInner - 104, yy + 48, 82, 28), new GUIContent("OPEN", "Open — view this topic's full discussion.")))
                {
                    // Opening a topic selects it, notifies the social service, and resets the
                    // shared scroll so the thread starts at its top instead of the list's offset.
                    selectedForumTopic = topic; social.OpenForumTopic(topic); socialScroll = Vector2.zero;
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The three visibility buttons each call sandbox.SetVisibility; the status box shows the
        /// current value and notes that it only persists once the world is saved.
        /// </summary>
        private void DrawCommunity(float left)
        {
            GUI.Label(new Rect(left + 20, 214, 390, 22), "WHO CAN SEE THIS WORLD?", small);
            if (GUI.Button(new Rect(left + 20, 242, 116, 36), new GUIContent("PRIVATE", "Private — only you can see or join this world."))) sandbox.SetVisibility(WorldVisibility.Private);
            if (GUI.Button(new Rect(left + 146, 242, 116, 36), new GUIContent("FRIENDS", "Friends — your friends can find and join this world."))) sandbox.SetVisibility(WorldVisibility.Friends);
            if (GUI.Button(new Rect(left + 272, 242, 138, 36), new GUIContent("PUBLIC", "Public — anyone can discover and join this world."))) sandbox.SetVisibility(WorldVisibility.Public);
            GUI.Box(new Rect(left + 20, 288, 390, 46), string.Format("Current visibility: {0}\nSave the world to keep this setting.", sandbox.Visibility), card);
            GUI.Label(new Rect(left + 20, 348, 390, 22), "LOCAL COMMUNITY CHAT", small);
            var messages = social.CommunityMessages;
            // Messages are 54 pixels apart with a minimum content height of 200.
            chatScroll = GUI.BeginScrollView(new Rect(left + 20, 378, 390, Screen.height - 488), chatScroll, new Rect(0, 0, 366, Mathf.Max(200, messages.Count * 54)));
            for (int i = 0; i < messages.Count; i++) GUI.Box(new Rect(0, i * 54, 362, 46), messages[i].sender + ": " + messages[i].text, card);
            GUI.EndScrollView();
            // Same Enter-to-send pattern as the forum reply, read before the text field is drawn.
            bool sendCommunity = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && !string.IsNullOrWhiteSpace(communityText);
            communityText = GUI.TextField(new Rect(left + 20, Screen.height - 98, 300, 38), communityText);
            if (GUI.Button(new Rect(left + 330, Screen.height - 98, 80, 38), new GUIContent("SEND", "Send — posts your message to the community chat.")) || sendCommunity) { social.SendCommunity(communityText); communityText = ""; if (sendCommunity) Event.current.Use(); }
        }

        private void DrawMultiplayer(float left)
        {
            GUI.Label(new Rect(left + 20, 214, 480, 24), "BUILD & PLAY TOGETHER — RELAY", title);
            // The status box is drawn even when no multiplayer service exists, so the panel
            // explains why nothing else appears.
            GUI.Box(new Rect(left + 20, 248, 480, 86), multiplayer == null ? "Networking service unavailable." : string.Format("Everyone in a session edits the same city live.\n{0}\nPlayers visible in session: {1}", multiplayer.Status, multiplayer.PlayerCount), card);
            if (multiplayer == null) return;
            // The session player name is refreshed on every draw from the current account, falling
            // back to "Builder" when there is none.
            multiplayer.PlayerName = accounts.Current?.displayName ?? "Builder";
            GUI.Label(new Rect(left + 20, 348, 390, 20), "JOIN CODE", small);
            sessionAddress = GUI.TextField(new Rect(left + 20, 372, 248, 38), sessionAddress);
            // Host and Join return success and fill an out message; on failure that message
            // becomes the toast.
            if (GUI.Button(new Rect(left + 278, 372, 104, 38), new GUIContent("HOST", "Host — starts a shared build session other players can join with the code below."))) { if (multiplayer.Host(out var message)) ShowToast("Starting a shared build session…"); else ShowToast(message); }
            if (GUI.Button(new Rect(left + 392, 372, 108, 38), new GUIContent("JOIN", "Join — connects to the session with the code you entered."))) { if (multiplayer.Join(sessionAddress, out var message)) ShowToast("Joining session…"); else ShowToast(message); }
            // With && short-circuiting, the LEAVE and INVITE buttons are not drawn at all unless
            // the session is connected.
            if (multiplayer.IsConnected && GUI.Button(new Rect(left + 20, 420, 116, 36), new GUIContent("LEAVE", "Leave — disconnects from the current multiplayer session."))) { multiplayer.StopSession(); ShowToast("Left multiplayer session."); }
            if (multiplayer.IsConnected && GUI.Button(new Rect(left + 146, 420, 210, 36), new GUIContent("INVITE SESSION TO WORLD", "Invite Session — brings everyone in this session into your current world."))) { multiplayer.SendInvite(sandbox.CurrentWorldName); ShowToast("Live world invite sent."); }
            GUI.Label(new Rect(left + 20, 472, 300, 22), "PUBLIC GAMES", small);
            if (GUI.Button(new Rect(left + 400, 466, 100, 32), new GUIContent("REFRESH", "Refresh — checks for newly available public sessions."))) multiplayer.RefreshLobbies();
            var lobbies = multiplayer.PublicLobbies;
            GUI.Box(new Rect(left + 20, 500, 480, 110), GUIContent.none, card);
            // An empty lobby list shows a hint instead of a scroll view.
            if (lobbies.Count == 0) GUI.Label(new Rect(left + 32, 510, 440, 20), "No public sessions found. Press Refresh.", small);
            else
            {
                // The content is exactly 46 pixels per lobby against a 98-pixel view, so two
                // lobbies (92) fit and a third (138) starts scrolling.
                lobbyScroll = GUI.BeginScrollView(new Rect(left + 24, 506, 472, 98), lobbyScroll, new Rect(0, 0, 452, lobbies.Count * 46));
                for (int i = 0; i < lobbies.Count; i++)
                {
                    var lobby = lobbies[i];
                    GUI.Box(new Rect(0, i * 46, 340, 40), string.Format("{0}  ({1}/{2})", lobby.WorldName, lobby.PlayerCount, lobby.MaxPlayers), card);
                    // Joining from a row calls JoinLobby directly and shows no toast, unlike the
                    // join-code button.
                    if (GUI.Button(new Rect(346, i * 46, 100, 40), new GUIContent("JOIN", "Join — connects to this public session."))) multiplayer.JoinLobby(lobby);
                }
                GUI.EndScrollView();
            }
            GUI.Label(new Rect(left + 20, 624, 470, 22), "SESSION CHAT — host/join over the internet via Relay; start Play mode to sync avatars.", small);
            var messages = multiplayer.SessionMessages;
            // Session messages use 54-pixel rows with a minimum content height of 140.
            chatScroll = GUI.BeginScrollView(new Rect(left + 20, 652, 390, Screen.height - 762), chatScroll, new Rect(0, 0, 366, Mathf.Max(140, messages.Count * 54)));
            for (int i = 0; i < messages.Count; i++) GUI.Box(new Rect(0, i * 54, 362, 46), messages[i].sender + ": " + messages[i].text, card);
            GUI.EndScrollView();
            sessionText = GUI.TextField(new Rect(left + 20, Screen.height - 98, 300, 38), sessionText);
            // Disabling the GUI greys out Send while not connected; it is reset to true right
            // after so later controls stay enabled.
            GUI.enabled = multiplayer.IsConnected;
            if (GUI.Button(new Rect(left + 330, Screen.height - 98, 80, 38), new GUIContent("SEND", "Send — posts your message to everyone in the session."))) { multiplayer.SendChat(sessionText); sessionText = ""; }
            GUI.enabled = true;
        }

        private void DrawFeedback(float left)
        {
            GUI.Label(new Rect(left + 20, 214, 480, 26), "SEND FEEDBACK TO TORRETOR", title);
            GUI.Label(new Rect(left + 20, 246, 460, 38), "Report a bug, suggest an idea, or ask for help. Your reply will appear below.", small);
            GUI.Label(new Rect(left + 20, 294, 180, 20), "SUBJECT", small);
            feedbackSubject = GUI.TextField(new Rect(left + 20, 318, 390, 36), feedbackSubject);
            GUI.Label(new Rect(left + 20, 366, 180, 20), "MESSAGE", small);
            feedbackText = GUI.TextArea(new Rect(left + 20, 390, 390, 120), feedbackText, card);
            if (GUI.Button(new Rect(left + 20, 520, 180, 40), new GUIContent("SEND FEEDBACK", "Send Feedback — submits your subject and message to the TorreTor team.")))
            {
                // Only the message is required; an empty subject is allowed.
                if (string.IsNullOrWhiteSpace(feedbackText)) ShowToast("Write a message first.");
                else
                {
                    // If analytics is null nothing is submitted, yet the message is still cleared
                    // and the thank-you toast still shows.
                    analytics?.SubmitFeedback(accounts.Current.username, feedbackSubject, feedbackText, null);
                    // Only the message is cleared, so the subject stays for a follow-up.
                    feedbackText = "";
                    ShowToast("Feedback sent. Thank you!");
                }
            }
            GUI.Label(new Rect(left + 20, 580, 390, 22), "YOUR MESSAGES & ADMIN REPLIES", small);
            // Shows only feedback whose user matches the current account's username; with no
            // analytics service the list is empty.
            var messages = analytics?.Feedback.Where(f => f.user == accounts.Current.username).ToList() ?? new List<FeedbackMessage>();
            socialScroll = GUI.BeginScrollView(new Rect(left + 20, 610, 390, Screen.height - 630), socialScroll, new Rect(0, 0, 366, Mathf.Max(120, messages.Count * 92)));
            for (int i = 0; i < messages.Count; i++)
            {
                var message = messages[i];
                // A null or empty reply is shown as "Awaiting reply".
                GUI.Box(new Rect(0, i * 92, 362, 84), message.subject + "\n" + message.message + "\n" + (string.IsNullOrEmpty(message.reply) ? "Awaiting reply" : "ADMIN: " + message.reply), card);
            }
            GUI.EndScrollView();
        }

        private void DrawPolls(float left, float width)
        {
            GUI.Label(new Rect(left + 20, 214, 600, 26), "POLLS & COMMUNITY RESULTS", title);
            GUI.Label(new Rect(left + 20, 246, 720, 22), "Vote on open polls and see the final results of closed polls.", small);
            // Sorting descending on a bool puts open polls before closed ones, then newest first
            // within each group.
            var polls = analytics?.Polls.OrderByDescending(p => p.isActive).ThenByDescending(p => p.createdAt).ToList() ?? new List<Poll>();
            float contentW = width - 56f;
            // Returning here also keeps DrawPollCard, which uses analytics without a null check,
            // from running when analytics is null.
            if (polls.Count == 0)
            {
                GUI.Label(new Rect(left + 20, 290, contentW, 30), "No polls are open right now — check back soon!", small);
                return;
            }
            var offsets = new float[polls.Count];
            float total = 0f;
            // The first pass records each card's top and sums heights plus a 14-pixel gap; two
            // choice polls with three options each are 190 high, giving tops 0 and 204 and a total
            // of 408.
            for (int i = 0; i < polls.Count; i++) { offsets[i] = total; total += PollCardHeight(polls[i]) + 14f; }
            pollsScroll = GUI.BeginScrollView(new Rect(left + 20, 286, contentW, Screen.height - 320), pollsScroll, new Rect(0, 0, contentW - 22, total));
            for (int i = 0; i < polls.Count; i++) DrawPollCard(0f, offsets[i], contentW - 22f, PollCardHeight(polls[i]), polls[i]);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Rating cards are 128 + ratingMax × 22 + 18, so a 1–5 scale gives 256; choice cards count
        /// between one and four options, so zero options give 134 and six give 218, matching the
        /// four-row limit in DrawPollCard.
        /// </summary>
        private static float PollCardHeight(Poll poll) => poll.type == PollType.Rating ? 128 + poll.ratingMax * 22 + 18 : 82 + Mathf.Min(Mathf.Max(poll.options.Count, 1), 4) * 28 + 24;

        private void DrawPollCard(float x, float y, float w, float h, Poll poll)
        {
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, card);
            GUI.Label(new Rect(x + 16, y + 10, w - 120, 40), poll.question, new GUIStyle(title) { fontSize = 16, wordWrap = true });
            GUI.Label(new Rect(x + w - 104, y + 12, 88, 22), poll.isActive ? "● OPEN" : "○ CLOSED", new GUIStyle(small) { alignment = TextAnchor.MiddleRight });
            // cast is compared with null below to tell whether the current user has voted yet.
            PollVote cast = analytics.GetVote(poll.id, accounts.Current.username);
            int totalVotes = analytics.GetVoteCount(poll.id);

            // Closed polls always reveal final results.
            if (!poll.isActive)
            {
                // Closed polls go straight to the results view and show no vote buttons.
                DrawAdminPollResults(x + 16, y + 56, w - 32, poll);
                return;
            }

            if (poll.type == PollType.Rating)
            {
                // Rating squares are at most 48 pixels wide and shrink for long scales; with w =
                // 432 and a 1–10 scale each gets 400 / 10 = 40.
                float sqW = Mathf.Min(48f, (w - 32f) / poll.ratingMax);
                for (int n = 1; n <= poll.ratingMax; n++)
                {
                    bool mine = cast != null && cast.ratingValue == n;
                    // The user's current rating is tinted gold, and the previous background color
                    // is restored after the button.
                    var color = GUI.backgroundColor; if (mine) GUI.backgroundColor = new Color(1f, .78f, .18f);
                    // A rating vote sends no option id and the chosen value n.
                    if (GUI.Button(new Rect(x + 16 + (n - 1) * sqW, y + 54, sqW - 4, 34), new GUIContent(n.ToString(), string.Format("Rate {0} out of {1}.", n, poll.ratingMax)))) analytics.SubmitVote(poll.id, accounts.Current.username, null, n);
                    GUI.backgroundColor = color;
                }
                double average = analytics.GetAverageRating(poll.id);
                GUI.Label(new Rect(x + 16, y + 92, w - 32, 20), totalVotes == 0 ? "No ratings yet." : string.Format("Average {0:0.0} / {1}  •  {2} rating{3}", average, poll.ratingMax, totalVotes, totalVotes == 1 ? "" : "s"), small);
                var counts = analytics.GetRatingCounts(poll.id);
                // max is at least 1, so the bar ratio never divides by zero, even when there are
                // no ratings.
                int max = counts.Count == 0 ? 1 : Mathf.Max(1, counts.Values.Max());
                for (int n = 1; n <= poll.ratingMax; n++)
                {
                    // A rating nobody chose is missing from the dictionary, so TryGetValue leaves
                    // c at 0 and its bar is empty.
                    counts.TryGetValue(n, out var c);
                    // The histogram rows are also buttons that submit the same rating; they sit 22
                    // pixels apart from y + 118, which is the space PollCardHeight reserves.
                    if (DrawPollOptionRow(x + 16, y + 118 + (n - 1) * 22, w - 32f, string.Format("{0} ★", n), c, max, cast != null && cast.ratingValue == n, "Rate this poll.")) analytics.SubmitVote(poll.id, accounts.Current.username, null, n);
                }
                return;
            }

            var optionCounts = analytics.GetOptionCounts(poll.id);
            int maxOptionCount = optionCounts.Count == 0 ? 1 : Mathf.Max(1, optionCounts.Values.Max());
            // Only the first four options are drawn, matching the height cap in PollCardHeight.
            for (int i = 0; i < poll.options.Count && i < 4; i++)
            {
                var option = poll.options[i];
                optionCounts.TryGetValue(option.id, out var count);
                // A choice vote sends the option id with a rating of 0.
                if (DrawPollOptionRow(x + 16, y + 56 + i * 28, w - 32f, option.label, count, maxOptionCount, cast != null && cast.optionId == option.id, "Vote for this option.")) analytics.SubmitVote(poll.id, accounts.Current.username, option.id, 0);
            }
            // The total is placed relative to the card bottom, so it stays in place however many
            // option rows are drawn.
            GUI.Label(new Rect(x + 16, y + h - 22, w - 32, 20), string.Format("{0} vote{1} total", totalVotes, totalVotes == 1 ? "" : "s"), small);
        }

        /// <summary>
        /// One vote-option row — a tooltipped button plus a proportional bar of how many
        /// votes it has collected. Returns true the frame the button is clicked.
        /// </summary>
        private bool DrawPollOptionRow(float x, float y, float width, string label, int count, int maxCount, bool highlighted, string tooltip)
        {
            Color previous = GUI.backgroundColor;
            if (highlighted) GUI.backgroundColor = new Color(1f, .78f, .18f);
            bool clicked = GUI.Button(new Rect(x, y, 150, 24), new GUIContent(label, tooltip));
            GUI.backgroundColor = previous;
            float barX = x + 160f;
            // The bar fills what is left after the 150-pixel button, a 10-pixel gap and a 46-pixel
            // count column, with a minimum of 20; a width of 400 gives 194.
            float barW = Mathf.Max(20f, width - 160f - 46f);
            GUI.Box(new Rect(barX, y + 2, barW, 20), GUIContent.none, GUI.skin.box);
            // Bars scale against the largest count, not the total, so the leading option always
            // fills the bar; 3 votes against a maximum of 6 fill half.
            float fill = maxCount <= 0 ? 0f : barW * Mathf.Clamp01((float)count / maxCount);
            // The colored fill is drawn only when wider than one pixel, so zero counts show an
            // empty track, and the background color is restored afterward.
            if (fill > 1f) { Color c = GUI.backgroundColor; GUI.backgroundColor = new Color(.35f, .7f, 1f); GUI.Box(new Rect(barX, y + 2, fill, 20), GUIContent.none, GUI.skin.box); GUI.backgroundColor = c; }
            GUI.Label(new Rect(x + width - 40, y + 2, 40, 20), count.ToString(), new GUIStyle(small) { alignment = TextAnchor.MiddleRight });
            return clicked;
        }
    }
}
