/*
 * Draws a moderator-only admin dashboard with Unity's immediate-mode GUI, redrawn every frame
 * inside one vertical scroll view. From top to bottom it shows metric cards, a searchable user
 * list with a detail pane (ban, two-step soft delete, direct message), business assumptions and
 * CSV exports, and a feedback inbox with replies. DrawAdminPanel then calls DrawAdminPollsSection,
 * which draws the poll form and one results card per poll through DrawAdminPollResults and
 * DrawPollResultBar. Selections, armed delete, search text and poll form text live in fields so
 * they persist between frames. The scroll height computed up front must match the fixed poll
 * layout drawn last.
 */
using System;
using System.IO;
using System.Linq;
using TorreTor.Social;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Entry point for the admin panel; every section is laid out with hard-coded offsets, so
        /// moving one section means shifting those below it and the height sum.
        /// </summary>
        private void DrawAdminPanel()
        {
            // A null identity makes the comparison null, which is not true, so signed-out users
            // are sent back to the Worlds panel just like users without moderation rights.
            if (accounts.CurrentIdentity?.Can(DomainPermission.Moderate) != true)
            {
                panel = Panel.Worlds;
                return;
            }

            // The tint is restored right after the backdrop so the translucent dark color does not
            // leak into the controls drawn next.
            var previous = GUI.color;
            GUI.color = new Color(.02f, .06f, .14f, .82f);
            GUI.Box(new Rect(0, 68, Screen.width, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.color = previous;
            // Width is capped at 1380 and otherwise leaves 40 px on each side, then centred: a
            // 1920 px screen gives width 1380 and x 270, while a 1200 px screen gives width 1120
            // and x 40.
            int width = Mathf.Min(1380, Screen.width - 80);
            int height = Screen.height - 100;
            float x = (Screen.width - width) * .5f;
            float y = 78;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 26, y + 18, 460, 34), "KINGDOM ADMIN DASHBOARD", title);
            GUI.Label(new Rect(x + 28, y + 52, 650, 20), "Local installation analytics • production revenue requires verified payment webhooks", small);
            // Returning straight after closing stops the rest of the dashboard from drawing in the
            // same frame.
            if (GUI.Button(new Rect(x + width - 70, y + 18, 48, 40), new GUIContent("×", "Close — returns to the previous panel.")))
            { CloseCurrentWindow(); return; }

            // Everything below reads analytics, so the panel stops here with only a message when
            // the service is missing.
            if (analytics == null)
            {
                GUI.Label(new Rect(x + 30, y + 100, 500, 30), "Analytics service is unavailable.", title); return;
            }

            // 1676 is where the first poll card starts (pollY 1382 + 294), and each card adds its
            // PollCardHeight plus a 34 px header and a 12 px gap, with 20 px bottom margin; this
            // must match DrawAdminPollsSection's loop.
            float contentHeight = 1676 + analytics.Polls.Sum(p => PollCardHeight(p) + 34 + 12) + 20;
            int inner = width - 54;
            // The view rect is 22 px narrower than the visible area to leave room for the vertical
            // scrollbar, which is forced on, and the content is never shorter than 1580.
            adminScroll = GUI.BeginScrollView(new Rect(x + 24, y + 84, inner, height - 106), adminScroll, new Rect(0, 0, inner - 22, Mathf.Max(1580, contentHeight)), false, true);
            int metricWidth = inner - 32;
            // Five cards share the row with four 12 px gaps (48 px). With width 1380, inner is
            // 1326 and metricWidth 1294, so each card is (1294 − 48) / 5 = 249.2 px.
            float cardWidth = (metricWidth - 48) / 5f;
            AdminMetricCard(0, 0, cardWidth, "TOTAL USERS", accounts.UserCount.ToString(), "Player accounts on device");
            AdminMetricCard(cardWidth + 12, 0, cardWidth, "SESSIONS", analytics.Sessions.Count.ToString(), $"Avg {analytics.AverageSessionMinutes:0.0} minutes");
            AdminMetricCard((cardWidth + 12) * 2, 0, cardWidth, "RETENTION", $"{analytics.RetentionRate:P1}", "Returned on another day");
            AdminMetricCard((cardWidth + 12) * 3, 0, cardWidth, "7-DAY GROWTH", $"{analytics.WeeklyGrowth:P1}", $"{analytics.SignupsLast7Days} new users");
            AdminMetricCard((cardWidth + 12) * 4, 0, cardWidth, "IAP EVENTS", analytics.PurchaseCount.ToString(), "Crystal and store events");

            // USER MODERATION
            const float userSection = 126f;
            GUI.Label(new Rect(0, userSection, inner, 28), "USER MANAGEMENT", title);
            adminUserSearch = GUI.TextField(new Rect(0, userSection + 34, Mathf.Min(420, inner * .36f), 36), adminUserSearch);
            // Placeholder text is drawn over the empty field because GUI.TextField has no hint of
            // its own.
            if (string.IsNullOrWhiteSpace(adminUserSearch))
                GUI.Label(new Rect(12, userSection + 42, 300, 20), "Search username, name, or email...", small);
            var query = adminUserSearch ?? "";
            // Case-insensitive substring match on username, display name or email, with null
            // fields treated as empty; a blank query keeps every account.
            var users = accounts.Accounts.Where(a => string.IsNullOrWhiteSpace(query) ||
                (a.username ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (a.displayName ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (a.email ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            float listWidth = inner * .58f;
            float listY = userSection + 80;
            const float listHeight = 390f;
            // Only the first eight matches are drawn: rows sit 42 px apart starting 34 px down, so
            // the last ends at 34 + 7·42 + 38 = 366, inside the 390 px box.
            const int rowsToDraw = 8;
            GUI.Box(new Rect(0, listY, listWidth, listHeight), GUIContent.none, card);
            GUI.Label(new Rect(12, listY + 10, listWidth - 24, 20), "USER / EMAIL                 STATUS       CREATED       PLAYTIME       LTV / SPENT", small);
            for (int i = 0; i < users.Count && i < rowsToDraw; i++)
            {
                var account = users[i];
                var summary = analytics.GetUserSummary(account.username);
                // Status precedence is deleted, then banned, then admin, so a deleted admin shows
                // as DELETED.
                string status = account.isDeleted ? "DELETED" : account.isBanned ? "BANNED" : account.isAdmin ? "ADMIN" : "ACTIVE";
                string row = $"{account.username}  •  {(string.IsNullOrWhiteSpace(account.email) ? "No email" : account.email)}\n{status}  •  {AdminDate(account.createdAt)}  •  {AdminDuration(summary.timeSpentSeconds)}  •  ${summary.lifetimeValueUsd:0.00} / ◆{summary.virtualSpendCrystals}";
                // Picking a row also disarms any pending delete and loads that account's stored
                // ban reason into the editable field.
                if (GUI.Button(new Rect(12, listY + 34 + i * 42, listWidth - 24, 38),
                    new GUIContent(row, "Open this user's complete profile.")))
                { selectedAdminUser = account; deleteArmedUsername = null; adminBanReason = account.banReason ?? ""; }
            }

            float detailX = listWidth + 16f;
            float detailWidth = inner - detailX;
            GUI.Box(new Rect(detailX, listY, detailWidth, listHeight), GUIContent.none, card);
            // The first match is selected when nothing is; an existing selection is kept even if
            // the current search no longer matches it.
            if (selectedAdminUser == null && users.Count > 0) selectedAdminUser = users[0];
            if (selectedAdminUser != null)
            {
                var account = selectedAdminUser;
                var summary = analytics.GetUserSummary(account.username);
                string status = account.isDeleted ? "DELETED" : account.isBanned ? "BANNED" : account.isAdmin ? "ADMIN" : "ACTIVE";
                GUI.Label(new Rect(detailX + 18, listY + 14, detailWidth - 36, 26), account.displayName + "  (" + account.username + ")", title);
                // Last seen prefers the analytics summary and falls back to the account's last
                // login when the summary has none.
                GUI.Label(new Rect(detailX + 18, listY + 48, detailWidth - 36, 150), $"Status: {status}\nEmail: {(string.IsNullOrWhiteSpace(account.email) ? "Not provided" : account.email)}\nCreated: {AdminDateTime(account.createdAt)}\nDeleted: {AdminDateTime(account.deletedAt)}\nLast seen: {AdminDateTime(string.IsNullOrWhiteSpace(summary.lastSeenAt) ? account.lastLoginAt : summary.lastSeenAt)}\nSessions: {summary.sessionCount}   •   Time on platform: {AdminDuration(summary.timeSpentSeconds)}\nLifetime value: ${summary.lifetimeValueUsd:0.00}   •   Crystals purchased: {summary.purchasedCrystals}\nVirtual purchases spent: ◆{summary.virtualSpendCrystals}", new GUIStyle(small) { wordWrap = true });
                GUI.Label(new Rect(detailX + 18, listY + 206, 180, 20), "BAN REASON", small);
                adminBanReason = GUI.TextField(new Rect(detailX + 18, listY + 230, detailWidth - 36, 34), adminBanReason);
                // Ban and delete are disabled for admin and deleted accounts; each button sets
                // GUI.enabled again and resets it afterwards so later controls stay enabled.
                GUI.enabled = !account.isAdmin && !account.isDeleted;
                if (GUI.Button(new Rect(detailX + 18, listY + 276, 142, 38), account.isBanned ? "UNBAN USER" : "BAN USER"))
                {
                    // The toast wording reads account.isBanned after SetBan has returned, and a
                    // successful ban change also disarms a pending delete.
                    if (accounts.SetBan(account.username, !account.isBanned, adminBanReason, out var error)) { deleteArmedUsername = null; ShowToast(account.isBanned ? "User banned." : "User unbanned."); }
                    else ShowToast(error);
                }
                GUI.enabled = true;
                GUI.enabled = !account.isAdmin && !account.isDeleted;
                // Deletion takes two clicks: the first stores the username to arm it, widening the
                // button to CONFIRM DELETE, and the second calls SoftDelete. Comparing against the
                // selected username means an armed state never carries over to another user.
                bool confirmDelete = deleteArmedUsername == account.username;
                if (GUI.Button(new Rect(detailX + 172, listY + 276, confirmDelete ? 190 : 142, 38), confirmDelete ? "CONFIRM DELETE" : "DELETE USER"))
                {
                    if (!confirmDelete) deleteArmedUsername = account.username;
                    else if (accounts.SoftDelete(account.username, out var error)) { deleteArmedUsername = null; ShowToast("Account deleted and retained in history."); }
                    else ShowToast(error);
                }
                GUI.enabled = true;
                adminDirectText = GUI.TextField(new Rect(detailX + 18, listY + 326, detailWidth - 154, 34), adminDirectText);
                // Only the send button is disabled for deleted accounts; the message field above
                // stays editable.
                GUI.enabled = !account.isDeleted;
                // The x of inner − 124 right-aligns the button in the detail box, whose right edge
                // is at detailX + detailWidth = inner.
                if (GUI.Button(new Rect(inner - 124, listY + 326, 106, 34), new GUIContent("SEND MESSAGE", "Send a persistent direct administrator message to this user.")))
                {
                    // A false result is reported as an empty message; the sender name comes from
                    // the signed-in account, and the text is cleared only on success.
                    if (social.SendAdminMessage(account.username, accounts.Current.displayName, adminDirectText))
                    { adminDirectText = ""; ShowToast("Admin message sent to " + account.username + "."); }
                    else ShowToast("Write a message first.");
                }
                GUI.enabled = true;
                if (confirmDelete) GUI.Label(new Rect(detailX + 18, listY + 364, detailWidth - 36, 22), "Confirm Delete preserves the account's message, audit, and purchase history.", small);
            }
            else GUI.Label(new Rect(detailX + 18, listY + 18, detailWidth - 36, 40), "No users match this search.", small);

            // BUSINESS CONTROLS
            float businessSection = listY + listHeight + 28;
            GUI.Label(new Rect(0, businessSection, inner, 28), "CURRENCY & BUSINESS ESTIMATES", title);
            GUI.Box(new Rect(0, businessSection + 34, inner, 116), GUIContent.none, card);
            GUI.Label(new Rect(18, businessSection + 48, 180, 20), "USD VALUE PER CRYSTAL", small);
            crystalValueText = GUI.TextField(new Rect(18, businessSection + 72, 170, 38), crystalValueText);
            GUI.Label(new Rect(210, businessSection + 48, 180, 20), "COST RATE (%)", small);
            costRateText = GUI.TextField(new Rect(210, businessSection + 72, 150, 38), costRateText);
            if (GUI.Button(new Rect(382, businessSection + 72, 148, 38), new GUIContent("APPLY VALUES", "Apply Values — saves the USD-per-Crystal and cost-rate assumptions used for revenue estimates.")))
            {
                // Both fields must parse (current culture) before either value is stored. The cost
                // rate is typed as a percent and stored as a fraction, so 30 becomes 0.30.
                if (double.TryParse(crystalValueText, out double crystalUsd) && double.TryParse(costRateText, out double costPercent)) { analytics.CrystalUsd = crystalUsd; analytics.CostRate = costPercent / 100.0; ShowToast("Business assumptions updated."); }
                else ShowToast("Enter valid numeric values.");
            }
            // These boxes only display the values the analytics service computes from the stored
            // assumptions.
            GUI.Box(new Rect(552, businessSection + 48, 190, 72), $"GROSS REVENUE\n${analytics.GrossRevenue:0.00}", selectedButton);
            GUI.Box(new Rect(754, businessSection + 48, 190, 72), $"EST. PROFIT\n${analytics.EstimatedProfit:0.00}", selectedButton);
            GUI.Box(new Rect(956, businessSection + 48, Mathf.Max(170, inner - 974), 72), $"CRYSTAL VALUE\n${analytics.CrystalUsd:0.0000}", selectedButton);
            // Each export returns the written file's full path; only its file name is shown in the
            // toast.
            if (GUI.Button(new Rect(18, businessSection + 116, 230, 26), new GUIContent("EXPORT ANALYTICS CSV", "Export Analytics CSV — saves session and revenue data to a file.")))
            { string path = analytics.ExportCsv(); ShowToast("Exported: " + System.IO.Path.GetFileName(path)); }

            if (GUI.Button(new Rect(258, businessSection + 116, 230, 26), new GUIContent("EXPORT FEEDBACK CSV", "Export Feedback CSV — saves all player feedback messages to a file.")))
            { string path = analytics.ExportFeedbackCsv(); ShowToast("Exported: " + System.IO.Path.GetFileName(path)); }

            // FEEDBACK INBOX
            float feedbackSection = businessSection + 178;
            GUI.Label(new Rect(0, feedbackSection, inner, 28), "FEEDBACK INBOX", title);
            GUI.Label(new Rect(0, feedbackSection + 34, inner, 20), "Select a message, write a reply, and the user will see it in Social → Feedback.", small);
            float inbox = inner * .56f;
            GUI.Box(new Rect(0, feedbackSection + 64, inbox, 500), GUIContent.none, card);
            var items = analytics.Feedback;
            // At most eight messages are listed, 57 px apart, which fits the 500 px inbox box.
            for (int i = 0; i < items.Count && i < 8; i++)
            {
                var item = items[i];
                // A message with an empty reply is marked NEW, otherwise REPLIED.
                string label = (string.IsNullOrEmpty(item.reply) ? "● NEW" : "✓ REPLIED") + "  " + item.subject + "\n" + item.user + " • " + item.message;
                if (GUI.Button(new Rect(14, feedbackSection + 78 + i * 57, inbox - 28, 50), new GUIContent(label, "Select — opens this message so you can write a reply.")))
                    selectedFeedback = item;
            }
            GUI.Box(new Rect(inbox + 18, feedbackSection + 64, inner - inbox - 18, 500), GUIContent.none, card);
            // As with users, the first message is selected automatically when nothing is selected.
            if (selectedFeedback == null && items.Count > 0) selectedFeedback = items[0];
            if (selectedFeedback != null)
            {
                GUI.Label(new Rect(inbox + 36, feedbackSection + 84, inner - inbox - 54, 24), selectedFeedback.subject, title);
                GUI.Label(new Rect(inbox + 36, feedbackSection + 116, inner - inbox - 54, 86), "From: " + selectedFeedback.user + "\n\n" + selectedFeedback.message, new GUIStyle(small) { wordWrap = true });
                GUI.Label(new Rect(inbox + 36, feedbackSection + 216, 200, 20), "ADMIN REPLY", small);
                adminReply = GUI.TextArea(new Rect(inbox + 36, feedbackSection + 242, inner - inbox - 54, 150), adminReply, card);
                if (GUI.Button(new Rect(inbox + 36, feedbackSection + 406, 200, 42), new GUIContent("SEND REPLY", "Send Reply — saves your reply so the player sees it under Social → Feedback.")))
                { analytics.Reply(selectedFeedback.id, adminReply); adminReply = ""; ShowToast("Reply saved for the user."); }
                if (!string.IsNullOrEmpty(selectedFeedback.reply)) GUI.Box(new Rect(inbox + 36, feedbackSection + 462, inner - inbox - 54, 78), "Current reply:\n" + selectedFeedback.reply, card);
            }
            else GUI.Label(new Rect(inbox + 40, feedbackSection + 96, inner - inbox - 62, 40), "No feedback has arrived yet.", small);

            DrawAdminPollsSection(inner);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws the poll form and poll cards in the scroll view's coordinates; it must be called
        /// before GUI.EndScrollView.
        /// </summary>
        private void DrawAdminPollsSection(float inner)
        {
            // Fixed start position; its row offset of 294 gives the 1676 constant used for the
            // scroll height in DrawAdminPanel.
            float pollY = 1382;
            GUI.Label(new Rect(0, pollY, inner, 28), "POLLS", title);
            GUI.Label(new Rect(0, pollY + 34, inner, 20), "Create a poll to ask players what to build next — results appear live below as votes come in.", small);

            GUI.Box(new Rect(0, pollY + 60, inner, 182), GUIContent.none, card);
            GUI.Label(new Rect(16, pollY + 72, 140, 20), "QUESTION", small);
            pollQuestionText = GUI.TextField(new Rect(16, pollY + 96, inner - 32, 34), pollQuestionText);

            GUI.Label(new Rect(16, pollY + 138, 140, 20), "TYPE", small);
            string[] pollTypeLabels = { "Multiple Choice", "Yes / No", "Rating" };
            // The label and type arrays are parallel, so index i pairs a button caption with its
            // PollType; buttons are laid out 146 px apart.
            PollType[] pollTypes = { PollType.MultipleChoice, PollType.YesNo, PollType.Rating };
            for (int i = 0; i < pollTypes.Length; i++)
            {
                var prev = GUI.backgroundColor;
                if (pollTypeSelection == pollTypes[i]) GUI.backgroundColor = new Color(1f, 0.78f, 0.18f);
                if (GUI.Button(new Rect(16 + i * 146, pollY + 162, 138, 32), pollTypeLabels[i])) pollTypeSelection = pollTypes[i];
                GUI.backgroundColor = prev;
            }

            if (pollTypeSelection == PollType.MultipleChoice)
            {
                GUI.Label(new Rect(452, pollY + 138, 220, 20), "OPTIONS (2–4)", small);
                // The first two options split the width beside the type buttons. Options 3 and 4
                // are 288 px narrower in total, so the second row ends at inner − 304, left of the
                // CANCEL and save buttons at inner − 272.
                float halfWidth = (inner - 452 - 16 - 12) / 2f;
                pollOption1 = GUI.TextField(new Rect(452, pollY + 162, halfWidth, 32), pollOption1);
                pollOption2 = GUI.TextField(new Rect(452 + halfWidth + 12, pollY + 162, halfWidth, 32), pollOption2);
                pollOption3 = GUI.TextField(new Rect(452, pollY + 198, (inner - 452 - 16 - 12 - 288) / 2f, 32), pollOption3);
                pollOption4 = GUI.TextField(new Rect(452 + (inner - 452 - 16 - 12 - 288) / 2f + 12, pollY + 198, (inner - 452 - 16 - 12 - 288) / 2f, 32), pollOption4);
            }
            else if (pollTypeSelection == PollType.Rating)
            {
                GUI.Label(new Rect(452, pollY + 138, 220, 20), "MAX RATING (2–10)", small);
                pollRatingMaxText = GUI.TextField(new Rect(452, pollY + 162, 100, 32), pollRatingMaxText);
            }

            // CANCEL appears only while editing and puts the form back to its defaults: empty
            // text, max rating 5, multiple choice.
            if (!string.IsNullOrEmpty(editingPollId) && GUI.Button(new Rect(inner - 272, pollY + 198, 104, 38), "CANCEL"))
            {
                editingPollId = null; pollQuestionText = ""; pollOption1 = pollOption2 = pollOption3 = pollOption4 = ""; pollRatingMaxText = "5"; pollTypeSelection = PollType.MultipleChoice;
            }
            string saveLabel = string.IsNullOrEmpty(editingPollId) ? "CREATE POLL" : "UPDATE POLL";
            if (GUI.Button(new Rect(inner - 160, pollY + 198, 160, 38), new GUIContent(saveLabel, "Publish this poll for every player to vote on under Social → Polls.")))
            {
                // All four option fields, blanks included, are passed for every poll type.
                string[] opts = { pollOption1, pollOption2, pollOption3, pollOption4 };
                // An unparsable max rating falls back to 5 before the poll is created or updated.
                int ratingMaxValue = int.TryParse(pollRatingMaxText, out int parsedRatingMax) ? parsedRatingMax : 5;
                var poll = string.IsNullOrEmpty(editingPollId)
                    ? analytics.CreatePoll(pollQuestionText, pollTypeSelection, opts, ratingMaxValue)
                    : analytics.UpdatePoll(editingPollId, pollQuestionText, pollTypeSelection, opts, ratingMaxValue);
                // A null poll means the input was rejected; the hint shown depends on the selected
                // type.
                if (poll == null) ShowToast(pollTypeSelection == PollType.MultipleChoice ? "Enter a question and at least 2 options." : "Enter a question first.");
                else
                {
                    // Edit mode is read before the form reset clears editingPollId, so the toast
                    // can say updated rather than published.
                    bool wasEditing = !string.IsNullOrEmpty(editingPollId);
                    editingPollId = null; pollQuestionText = ""; pollOption1 = pollOption2 = pollOption3 = pollOption4 = ""; pollRatingMaxText = "5"; pollTypeSelection = PollType.MultipleChoice;
                    selectedAdminPoll = poll;
                    ShowToast(wasEditing ? "Poll updated." : "Poll published.");
                }
            }

            var polls = analytics.Polls;
            GUI.Label(new Rect(0, pollY + 260, inner, 24), polls.Count == 0 ? "No polls created yet." : $"{polls.Count} poll{(polls.Count == 1 ? "" : "s")} — click CLOSE to stop collecting votes without deleting results.", small);
            if (GUI.Button(new Rect(inner - 190, pollY + 256, 190, 28), new GUIContent("EXPORT POLLS CSV", "Export Polls CSV — saves every poll's option/rating breakdown to a file.")))
            { string path = analytics.ExportPollsCsv(); ShowToast("Exported: " + Path.GetFileName(path)); }

            float rowY = pollY + 294;
            for (int i = 0; i < polls.Count; i++)
            {
                var poll = polls[i];
                // Each card is the poll's result height plus a 34 px header, and rows advance by
                // that plus 12, the same sum used for the scroll height.
                float cardHeight = PollCardHeight(poll) + 34;
                GUI.Box(new Rect(0, rowY, inner, cardHeight), GUIContent.none, card);
                string stateText = poll.isActive ? "● ACTIVE" : "○ CLOSED";
                GUI.Label(new Rect(16, rowY + 8, inner - 380, 22), stateText + "   " + poll.question, new GUIStyle(title) { fontSize = 14 });

                if (GUI.Button(new Rect(inner - 356, rowY + 8, 104, 26), "EDIT"))
                {
                    // Editing copies the poll into the form fields; option slots past the poll's
                    // option count are left blank.
                    editingPollId = poll.id; pollQuestionText = poll.question; pollTypeSelection = poll.type;
                    pollRatingMaxText = poll.ratingMax.ToString();
                    pollOption1 = poll.options.Count > 0 ? poll.options[0].label : "";
                    pollOption2 = poll.options.Count > 1 ? poll.options[1].label : "";
                    pollOption3 = poll.options.Count > 2 ? poll.options[2].label : "";
                    pollOption4 = poll.options.Count > 3 ? poll.options[3].label : "";
                }
                // Closing only toggles the active flag, so existing votes are kept and can be
                // reopened.
                if (GUI.Button(new Rect(inner - 244, rowY + 8, 108, 26), poll.isActive ? "CLOSE" : "REOPEN"))
                    analytics.SetPollActive(poll.id, !poll.isActive);
                if (GUI.Button(new Rect(inner - 128, rowY + 8, 112, 26), "DELETE"))
                {
                    analytics.DeletePoll(poll.id);
                    // Leaves edit mode if the deleted poll was the one loaded in the form.
                    if (editingPollId == poll.id) editingPollId = null;
                    ShowToast("Poll deleted.");
                }

                // Results are drawn under the 36 px header, indented 16 px on each side.
                DrawAdminPollResults(16, rowY + 36, inner - 32, poll);
                rowY += cardHeight + 12;
            }
        }

        /// <summary>
        /// Draws a rating histogram or per-option bars, all scaled against the largest count.
        /// </summary>
        private void DrawAdminPollResults(float x, float y, float w, Poll poll)
        {
            int votes = analytics.GetVoteCount(poll.id);
            if (poll.type == PollType.Rating)
            {
                double avg = analytics.GetAverageRating(poll.id);
                GUI.Label(new Rect(x, y, w, 20), votes == 0 ? "No ratings yet." : $"Average {avg:0.0} / {poll.ratingMax}  •  {votes} rating{(votes == 1 ? "" : "s")}", small);
                var counts = analytics.GetRatingCounts(poll.id);
                // The scale is the largest count but at least 1, so bars never divide by zero.
                // With counts {1:2, 4:5}, the maximum is 5 and the 1 ★ bar fills 40%.
                int maxCount = counts.Count == 0 ? 1 : Mathf.Max(1, counts.Values.Max());
                // Every rating from 1 to ratingMax gets a row 22 px apart; values with no votes
                // read 0 because TryGetValue leaves c at its default.
                for (int v = 1; v <= poll.ratingMax; v++)
                {
                    counts.TryGetValue(v, out int c);
                    DrawPollResultBar(x, y + 24 + (v - 1) * 22, w, $"{v} ★", c, maxCount);
                }
            }
            else
            {
                // Option counts are keyed by option id, and each option gets a 28 px row with the
                // vote total placed just below the last one.
                var counts = analytics.GetOptionCounts(poll.id);
                int maxCount = counts.Count == 0 ? 1 : Mathf.Max(1, counts.Values.Max());
                for (int i = 0; i < poll.options.Count; i++)
                {
                    var option = poll.options[i];
                    counts.TryGetValue(option.id, out int c);
                    DrawPollResultBar(x, y + i * 28, w, option.label, c, maxCount);
                }
                GUI.Label(new Rect(x, y + poll.options.Count * 28 + 4, w, 20), $"{votes} vote{(votes == 1 ? "" : "s")} total", small);
            }
        }

        /// <summary>
        /// Layout: a 150 px label, a bar track starting 160 px in, and the count right-aligned in
        /// the last 40 px.
        /// </summary>
        private void DrawPollResultBar(float x, float y, float width, string label, int count, int maxCount)
        {
            GUI.Label(new Rect(x, y + 2, 150, 20), label, small);
            float barX = x + 160;
            // The track is never narrower than 20 px. With width 1262 it is 1262 − 206 = 1056 px.
            float barMaxWidth = Mathf.Max(20, width - 160 - 46);
            GUI.Box(new Rect(barX, y + 2, barMaxWidth, 20), GUIContent.none, GUI.skin.box);
            // The fill is the count's share of maxCount, clamped to 0–1: a count of 2 against 5 on
            // a 1056 px track fills 422.4 px.
            float filled = maxCount <= 0 ? 0 : barMaxWidth * Mathf.Clamp01((float)count / maxCount);
            // The fill is drawn only when wider than 1 px, so zero counts show an empty track; the
            // background color is restored afterwards.
            if (filled > 1) { var prev = GUI.backgroundColor; GUI.backgroundColor = new Color(.35f, .7f, 1f); GUI.Box(new Rect(barX, y + 2, filled, 20), GUIContent.none, GUI.skin.box); GUI.backgroundColor = prev; }
            GUI.Label(new Rect(x + width - 40, y + 2, 40, 20), count.ToString(), new GUIStyle(small) { alignment = TextAnchor.MiddleRight });
        }

        /// <summary>
        /// Unparsable or null dates show an em dash; parsed values are converted to local time, and
        /// for unspecified-kind values ToLocalTime treats them as UTC.
        /// </summary>
        private static string AdminDate(string value) => DateTime.TryParse(value, out var date) ? date.ToLocalTime().ToString("yyyy-MM-dd") : "—";
        private static string AdminDateTime(string value) => DateTime.TryParse(value, out var date) ? date.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—";
        /// <summary>
        /// Negative seconds count as zero; hours are total hours, so 5400 s shows "1h 30m", 600 s
        /// shows "10m" and 90000 s shows "25h 0m".
        /// </summary>
        private static string AdminDuration(double seconds) { var t = TimeSpan.FromSeconds(Math.Max(0, seconds)); return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m" : $"{t.Minutes}m"; }
        /// <summary>
        /// Draws one 106 px metric card: a small heading, a 22 pt value and a 9 pt word-wrapped
        /// caption.
        /// </summary>
        private void AdminMetricCard(float x, float y, float width, string heading, string value, string caption)
        {
            GUI.Box(new Rect(x, y, width, 106), GUIContent.none, card);
            GUI.Label(new Rect(x + 12, y + 10, width - 24, 18), heading, small);
            GUI.Label(new Rect(x + 12, y + 34, width - 24, 32), value, new GUIStyle(title) { fontSize = 22 });
            GUI.Label(new Rect(x + 12, y + 74, width - 24, 24), caption, new GUIStyle(small) { fontSize = 9, wordWrap = true });
        }
    }
}
