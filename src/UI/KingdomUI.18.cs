/*
 * Draws IMGUI panels and modals: a lighting preset panel, a cinema flyby editor, a crystal wallet
 * history modal and a gift card purchase modal. Each lighting card passes its preset's kind, color
 * and two numbers to sandbox.AddCreatorLight. The cinema panel records waypoints from
 * sandbox.WorldCamera, checks the typed duration and starts the RunCinemaFlyby coroutine. That
 * coroutine moves the camera along the waypoints frame by frame, can write PNG frames, and
 * restores the camera and UI in a finally block. The methods share state fields of the partial
 * class, such as cinemaBusy, cinemaWaypoints, giftCardAmount and giftCardCustomAmount, and use GUI
 * calls, which only work during OnGUI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TorreTor.Economy;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        void DrawLightingPanel()
        {
            // The panel starts at (174, 82), fills the screen to an 18 px right margin and leaves
            // 60 px at the bottom; on a 1920 px wide screen the width is 1728.
            float x = 174, y = 82, width = Screen.width - x - 18, height = Screen.height - y - 60;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 24, y + 18, width - 48, 30), "LIGHTING STUDIO", title);
            GUI.Label(new Rect(x + 24, y + 50, width - 48, 42), "Shape the mood of your world with practical, environmental, and cinematic lighting presets. New lights are placed around the current camera focus.", new GUIStyle(small) { wordWrap = true });
            // Tuple fields: Item1 is the light kind, Item2 the card title, Item3 the description,
            // Item4 the swatch and light color, and Item5 and Item6 are passed unchanged as the
            // last two arguments of AddCreatorLight.
            var presets = new[]
            {
                (CreatorLightKind.Sun, "SUN / MOON", "Directional light for time-of-day looks.", new Color(1f, .83f, .58f), 1.25f, 80f),
                (CreatorLightKind.Point, "POINT LIGHT", "A glowing light that shines in every direction.", new Color(1f, .72f, .38f), 2.4f, 18f),
                (CreatorLightKind.Spot, "SPOTLIGHT", "A focused beam for stages, landmarks, and drama.", new Color(.72f, .86f, 1f), 3.2f, 28f),
                (CreatorLightKind.Softbox, "SOFTBOX", "A broad flattering key light for cinematic scenes.", Color.white, 3.4f, 25f),
                (CreatorLightKind.Neon, "NEON GLOW", "A saturated colored glow for fantasy and nightlife.", new Color(.12f, .82f, 1f), 3.8f, 15f)
            };
            // Cards sit in three columns. The 72 px is 24 px on each side plus two 12 px gaps, so
            // the third column's right edge lands exactly 24 px inside the panel.
            float cardWidth = (width - 72) / 3f, cardHeight = 160;
            for (int i = 0; i < presets.Length; i++)
            {
                // With five presets the first row holds three cards and the second row two; for
                // example i = 4 gives column 1, row 1.
                int column = i % 3, row = i / 3;
                float cardX = x + 24 + column * (cardWidth + 12), cardY = y + 112 + row * (cardHeight + 16);
                GUI.Box(new Rect(cardX, cardY, cardWidth, cardHeight), GUIContent.none, card);
                // The white texture is tinted by GUI.color to show the light color. The old color
                // is restored right after so the labels and button are not tinted.
                Color old = GUI.color; GUI.color = presets[i].Item4;
                GUI.DrawTexture(new Rect(cardX + 16, cardY + 16, 44, 44), Texture2D.whiteTexture);
                GUI.color = old;
                GUI.Label(new Rect(cardX + 72, cardY + 16, cardWidth - 88, 24), presets[i].Item2, new GUIStyle(title) { fontSize = 14 });
                GUI.Label(new Rect(cardX + 16, cardY + 68, cardWidth - 32, 42), presets[i].Item3, new GUIStyle(small) { wordWrap = true });
                var preset = presets[i];
                if (GUI.Button(new Rect(cardX + 16, cardY + 116, cardWidth - 32, 32), "ADD LIGHT")) sandbox.AddCreatorLight(preset.Item1, preset.Item4, preset.Item5, preset.Item6);
            }
            GUI.Label(new Rect(x + 24, y + height - 74, width - 48, 48), "Tip: combine a warm key light, a cool fill light, and a colored rim light. Keep intensities low and let contrast guide the viewer's eye.", new GUIStyle(small) { wordWrap = true });
        }

        void DrawCinemaPanel()
        {
            float x = 174, y = 82, width = Screen.width - x - 18, height = Screen.height - y - 60;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 24, y + 18, width - 48, 30), "CINEMA — DRONE FLYBYS", title);
            GUI.Label(new Rect(x + 24, y + 50, width - 48, 42), "Frame a view, add a waypoint, move the camera, and repeat. Preview the smooth path or export a 24 fps PNG sequence for editing into a cinematic video.", new GUIStyle(small) { wordWrap = true });
            float toolbarY = y + 102;
            // While a flyby runs, the toolbar is disabled so the waypoint list the coroutine reads
            // each frame cannot be added to, undone or cleared.
            GUI.enabled = !cinemaBusy;
            if (GUI.Button(new Rect(x + 24, toolbarY, 164, 40), "+ ADD CAMERA POINT")) AddCinemaWaypoint();
            // Clicking UNDO with no points does nothing, because the count check follows the
            // button call.
            if (GUI.Button(new Rect(x + 198, toolbarY, 130, 40), "UNDO POINT") && cinemaWaypoints.Count > 0) cinemaWaypoints.RemoveAt(cinemaWaypoints.Count - 1);
            if (GUI.Button(new Rect(x + 338, toolbarY, 110, 40), "CLEAR")) cinemaWaypoints.Clear();
            GUI.Label(new Rect(x + 470, toolbarY + 2, 90, 20), "DURATION", small);
            cinemaDurationText = GUI.TextField(new Rect(x + 470, toolbarY + 20, 72, 30), cinemaDurationText);
            GUI.Label(new Rect(x + 546, toolbarY + 25, 70, 20), "seconds", small);
            // duration needs a value up front: with fewer than two points the && short-circuits
            // and TryCinemaDuration never assigns it.
            float duration = 0; bool ready = cinemaWaypoints.Count >= 2 && TryCinemaDuration(out duration);
            GUI.enabled = !cinemaBusy && ready;
            // Preview and export run the same coroutine; the flag only decides whether frames are
            // written to disk.
            if (GUI.Button(new Rect(x + width - 316, toolbarY, 134, 40), "PREVIEW FLYBY")) StartCoroutine(RunCinemaFlyby(duration, false));
            if (GUI.Button(new Rect(x + width - 172, toolbarY, 148, 40), "EXPORT FRAMES")) StartCoroutine(RunCinemaFlyby(duration, true));
            GUI.enabled = true;
            // The frame count shown here is updated by RunCinemaFlyby as each PNG is written, so
            // it stays 0 during a preview.
            if (cinemaBusy) GUI.Box(new Rect(x + 24, toolbarY + 52, width - 48, 36), "Rendering cinematic… " + cinemaExportedFrames + " frame" + (cinemaExportedFrames == 1 ? "" : "s"), selectedButton);
            else if (!ready) GUI.Label(new Rect(x + 24, toolbarY + 54, width - 48, 24), "Add at least two camera points and enter a duration from 2 to 30 seconds.", small);
            float listY = toolbarY + 98;
            GUI.Label(new Rect(x + 24, listY, width - 48, 24), "CAMERA PATH  •  " + cinemaWaypoints.Count + " POINTS", new GUIStyle(title) { fontSize = 15 });
            // listY sits 200 px below the panel top, so the viewport takes the rest of the panel
            // height minus 66 px.
            Rect viewport = new Rect(x + 24, listY + 32, width - 48, height - (listY - y) - 66);
            // Each shot card takes 68 px (58 px box plus a 10 px gap); 5 points need 348 px. The
            // content is never shorter than the viewport.
            float contentHeight = Mathf.Max(viewport.height, cinemaWaypoints.Count * 68f + 8f);
            // The inner width is 20 px narrower than the viewport, leaving room for the vertical
            // scrollbar.
            cinemaScroll = GUI.BeginScrollView(viewport, cinemaScroll, new Rect(0, 0, viewport.width - 20, contentHeight));
            for (int i = 0; i < cinemaWaypoints.Count; i++)
            {
                var point = cinemaWaypoints[i]; float cardY = i * 68;
                GUI.Box(new Rect(0, cardY, viewport.width - 24, 58), GUIContent.none, card);
                GUI.Label(new Rect(14, cardY + 9, 110, 22), "SHOT " + (i + 1).ToString("00"), new GUIStyle(title) { fontSize = 14 });
                GUI.Label(new Rect(126, cardY + 8, viewport.width - 270, 42), "Position  " + point.position.x.ToString("0.0") + ", " + point.position.y.ToString("0.0") + ", " + point.position.z.ToString("0.0") + "   •   Lens " + point.fieldOfView.ToString("0") + "°", new GUIStyle(small) { wordWrap = true });
                if (GUI.Button(new Rect(viewport.width - 138, cardY + 12, 100, 32), "GO TO"))
                {
                    // The override flag is set before the camera jumps to the stored shot. It is
                    // cleared again by AddCinemaWaypoint and at the end of RunCinemaFlyby.
                    sandbox.CinematicCameraOverride = true;
                    sandbox.WorldCamera.transform.SetPositionAndRotation(point.position, point.rotation);
                    sandbox.WorldCamera.fieldOfView = point.fieldOfView;
                }
            }
            GUI.EndScrollView();
        }

        void AddCinemaWaypoint()
        {
            // Unity's implicit bool check returns early if the camera is missing or destroyed, so
            // no waypoint is recorded.
            Camera camera = sandbox.WorldCamera; if (!camera) return;
            cinemaWaypoints.Add(new CinemaWaypoint { position = camera.transform.position, rotation = camera.transform.rotation, fieldOfView = camera.fieldOfView });
            // After the pose is captured the override is cleared, which undoes a GO TO jump.
            sandbox.CinematicCameraOverride = false;
            ShowToast("Camera point " + cinemaWaypoints.Count + " added.");
        }

        bool TryCinemaDuration(out float duration)
        {
            // Invariant culture makes "7.5" parse the same way on every locale. The bounds are
            // inclusive: "30" passes, "1.9" fails, and NaN fails both comparisons.
            return float.TryParse(cinemaDurationText, NumberStyles.Float, CultureInfo.InvariantCulture, out duration) && duration >= 2 && duration <= 30;
        }

        IEnumerator RunCinemaFlyby(float duration, bool exportFrames)
        {
            // Repeated here because the coroutine reads waypoints segment and segment + 1, which
            // needs at least two points, and a second run must not start while one is active.
            if (cinemaBusy || cinemaWaypoints.Count < 2) yield break;
            cinemaBusy = true; cinemaExportedFrames = 0; sandbox.CinematicCameraOverride = true;
            Camera camera = sandbox.WorldCamera;
            // The camera pose is saved so the finally block can put the camera back where the user
            // left it.
            Vector3 originalPosition = camera.transform.position; Quaternion originalRotation = camera.transform.rotation; float originalFov = camera.fieldOfView;
            // From here on a failure (a full disk, a denied folder) still gives back the UI, the
            // camera and the buttons: the finally runs when the export throws as well.
            try
            {
                // A timestamped subfolder under the user's Videos folder keeps each export
                // separate. It is only created when frames are exported.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TorreTor", "Cinematics", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                if (exportFrames) Directory.CreateDirectory(folder);
                // At 24 fps a 10 second flyby gives 240 frames. The floor of 2 keeps totalFrames -
                // 1 from being zero in the progress division.
                int fps = 24; int totalFrames = Mathf.Max(2, Mathf.RoundToInt(duration * fps));
                // UI is hidden for the whole run so exported frames and the preview show only the
                // world; it is restored only after the loop ends (or fails).
                hideUIForScreenshot = true;
                for (int frame = 0; frame < totalFrames; frame++)
                {
                    // progress runs from 0 on the first frame to exactly Count - 1 on the last.
                    // With 3 waypoints and 240 frames, frame 120 gives 120/239*2 ≈ 1.004, which is
                    // segment 1.
                    float progress = frame / (float)(totalFrames - 1) * (cinemaWaypoints.Count - 1);
                    // On the last frame progress equals Count - 1, so the floor would go one
                    // segment too far. Min clamps it to the final segment, where t becomes 1 and
                    // the camera ends exactly on the last waypoint.
                    int segment = Mathf.Min(cinemaWaypoints.Count - 2, Mathf.FloorToInt(progress));
                    // SmoothStep eases in and out of every segment, so the camera slows as it
                    // reaches each waypoint instead of moving at a constant speed.
                    float t = Mathf.SmoothStep(0, 1, progress - segment);
                    CinemaWaypoint a = cinemaWaypoints[segment], b = cinemaWaypoints[segment + 1];
                    camera.transform.SetPositionAndRotation(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));
                    camera.fieldOfView = Mathf.Lerp(a.fieldOfView, b.fieldOfView, t);
                    // Waiting for the end of the frame lets the new camera pose render before the
                    // screen is captured.
                    yield return new WaitForEndOfFrame();
                    if (exportFrames)
                    {
                        // Each capture creates a new Texture2D. It is destroyed right after
                        // encoding so hundreds of frames do not pile up in memory.
                        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(Path.Combine(folder, "frame_" + frame.ToString("D5") + ".png"), shot.EncodeToPNG());
                        // frame + 1 is the number of files written so far. It feeds the busy
                        // banner and the final toast.
                        Destroy(shot); cinemaExportedFrames = frame + 1;
                    }
                }
            }
            finally
            {
                hideUIForScreenshot = false;
                // The camera's position, rotation and field of view are restored after both a
                // preview and an export.
                camera.transform.SetPositionAndRotation(originalPosition, originalRotation); camera.fieldOfView = originalFov;
                sandbox.CinematicCameraOverride = false; cinemaBusy = false;
            }
            // Only reached when the loop finishes without throwing; an exception leaves the
            // coroutine after the finally block runs, so no toast appears.
            ShowToast(exportFrames ? "Exported " + cinemaExportedFrames + " frames to Videos / TorreTor / Cinematics." : "Flyby preview complete.");
        }
        void OpenGiftCardPurchase()
        {
            // Opening the gift card modal also closes the notification and jukebox panels.
            giftCardModalOpen = true;
            notificationPanel = false;
            jukeboxPanelOpen = false;
        }
        void DrawCrystalWallet()
        {
            const float modalWidth = 860f, modalHeight = 680f;
            // The modal is clamped to the screen with 20 px side margins; on an 800 px wide screen
            // it is 760 px wide.
            float width = Mathf.Min(modalWidth, Screen.width - 40f), height = Mathf.Min(modalHeight, Screen.height - 90f);
            // Centered, but never placed higher than 76 px from the top.
            float x = (Screen.width - width) * .5f, y = (Screen.height - height) * .5f; y = Mathf.Max(76f, y);
            Color previousColor = GUI.color;
            // A 68% black overlay dims the whole screen behind the modal; the previous color is
            // restored before the modal is drawn.
            GUI.color = new Color(0f, 0f, 0f, .68f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousColor;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 24, y + 18, width - 90, 32), "CRYSTAL WALLET", title);
            if (GUI.Button(new Rect(x + width - 54, y + 14, 36, 34), "X")) walletModalOpen = false;
            GUI.Box(new Rect(x + 24, y + 62, width - 48, 78), "◆ " + Crystals.ToString("N0") + "\nAVAILABLE CRYSTALS", selectedButton);
            GUI.Label(new Rect(x + 24, y + 154, width - 48, 22), "TRANSACTION HISTORY", new GUIStyle(title) { fontSize = 16 });
            // 184 px are taken by the header and balance box, and the rest above the footer note
            // is left for the scrolling history.
            Rect viewport = new Rect(x + 24, y + 184, width - 48, height - 266);
            float rowHeight = 112f;
            // Rows are 112 px apart and each card is 10 px shorter, leaving a gap between rows.
            float contentHeight = Mathf.Max(viewport.height, wallet.Transactions.Count * rowHeight + 8f);
            walletHistoryScroll = GUI.BeginScrollView(viewport, walletHistoryScroll, new Rect(0, 0, viewport.width - 20, contentHeight));
            for (int i = 0; i < wallet.Transactions.Count; i++)
            {
                CrystalTransaction entry = wallet.Transactions[i]; float entryY = i * rowHeight;
                GUI.Box(new Rect(0, entryY, viewport.width - 24, rowHeight - 10), GUIContent.none, card);
                // A "+" is added only for non-negative amounts because ToString already writes the
                // minus sign. For example, -250 shows "PURCHASED  -250 ◆" and 1000 shows "ADDED
                // +1,000 ◆" (the group separator depends on the culture). Zero counts as ADDED.
                string sign = entry.amount >= 0 ? "+" : string.Empty;
                string type = entry.amount >= 0 ? "ADDED" : "PURCHASED";
                GUI.Label(new Rect(14, entryY + 10, 150, 22), type + "  " + sign + entry.amount.ToString("N0") + " ◆", new GUIStyle(title) { fontSize = 14 });
                // When itemName is null, empty or whitespace, the transaction note is shown
                // instead.
                GUI.Label(new Rect(174, entryY + 10, viewport.width - 390, 22), string.IsNullOrWhiteSpace(entry.itemName) ? entry.note : entry.itemName, new GUIStyle(small) { fontSize = 13 });
                GUI.Label(new Rect(14, entryY + 38, viewport.width - 250, 48),
                    "Transaction: " + entry.transactionNumber + "\n" + WalletDate(entry.createdAt) + "  •  Balance after: " + entry.balanceAfter.ToString("N0") + " Crystals",
                    new GUIStyle(small) { wordWrap = true });
                if (GUI.Button(new Rect(viewport.width - 212, entryY + 28, 174, 38), "RESEND RECEIPT"))
                {
                    // With no signed-in account the email is null, and that null is passed to
                    // ResendReceipt.
                    string deliveryEmail = accounts.Current?.email;
                    string path = wallet.ResendReceipt(entry, deliveryEmail);
                    // Only the message text depends on the email; the same ResendReceipt call runs
                    // either way.
                    string recipient = string.IsNullOrWhiteSpace(deliveryEmail) ? "your local Receipts folder" : deliveryEmail;
                    notifications.Add("Receipt prepared", "Receipt " + entry.transactionNumber + " was regenerated for " + recipient + ".", "WALLET");
                    ShowToast("Receipt " + entry.transactionNumber + " regenerated.");
                    Debug.Log("Prototype receipt saved to " + path);
                }
                // The resend count label appears only after at least one resend, singular for
                // exactly one.
                if (entry.receiptResendCount > 0) GUI.Label(new Rect(viewport.width - 212, entryY + 70, 174, 18), "Resent " + entry.receiptResendCount + " time" + (entry.receiptResendCount == 1 ? "" : "s"), new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(x + 24, y + height - 66, width - 48, 42), "Receipts are saved locally for this prototype. Connect a transactional email provider and payment backend before production use.", new GUIStyle(small) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
        }
        static string WalletDate(string value)
        {
            // Parsed with the current culture. A value with no zone is treated as UTC by
            // ToLocalTime and shifted to local time. An unparseable value is shown as the raw
            // string.
            return DateTime.TryParse(value, out DateTime parsed) ? parsed.ToLocalTime().ToString("MMM d, yyyy • h:mm tt") : value;
        }

        void SelectGiftCardAmount(decimal amount)
        {
            giftCardAmount = amount;
            // The text field is updated as well, because DrawGiftCardPurchase reparses
            // giftCardCustomAmount every frame. Without this, a preset click would be overwritten
            // by the old text. For example, 25m becomes "25".
            giftCardCustomAmount = amount.ToString("0.##", CultureInfo.InvariantCulture);
        }
        void DrawGiftCardPurchase()
        {
            const float modalWidth = 900f, modalHeight = 650f;
            float width = Mathf.Min(modalWidth, Screen.width - 40f);
            float height = Mathf.Min(modalHeight, Screen.height - 90f);
            float x = (Screen.width - width) * .5f;
            float y = (Screen.height - height) * .5f;
            y = Mathf.Max(76f, y);

            Color previousColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, .68f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousColor;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 24, y + 18, width - 84, 34), "DIGITAL GIFT CARDS", title);
            if (GUI.Button(new Rect(x + width - 54, y + 14, 36, 34), "X")) giftCardModalOpen = false;

            // The card image keeps a 16:9 ratio, capped at 520 px or 58% of the modal; a 900 px
            // modal gives 520 × 292.5.
            float imageWidth = Mathf.Min(520f, width * .58f), imageHeight = imageWidth * 9f / 16f;
            Rect imageRect = new Rect(x + 24, y + 66, imageWidth, imageHeight);
            // Without an assigned texture, a text box of the same size stands in for the image.
            if (giftCardTexture) GUI.DrawTexture(imageRect, giftCardTexture, ScaleMode.ScaleToFit, false);
            else GUI.Box(imageRect, "TORRETOR WORLD\nDIGITAL GIFT CARD", selectedButton);

            // The amount controls fill the width to the right of the image, minus a 24 px right
            // margin.
            float controlX = imageRect.xMax + 22, controlWidth = x + width - controlX - 24;
            GUI.Label(new Rect(controlX, y + 70, controlWidth, 24), "CHOOSE AN AMOUNT", new GUIStyle(title) { fontSize = 16 });
            decimal[] amounts = { 25m, 50m, 100m };
            for (int i = 0; i < amounts.Length; i++)
            {
                decimal amount = amounts[i];
                // Decimal equality ignores scale, so a parsed 25.00m still highlights the $25
                // button.
                bool selected = giftCardAmount == amount;
                Color previous = GUI.backgroundColor;
                // The selected preset is tinted gold; the background color is restored so the next
                // button is not tinted.
                if (selected) GUI.backgroundColor = new Color(1f, .74f, .16f);
                if (GUI.Button(new Rect(controlX, y + 106 + i * 52, controlWidth, 42), "$" + amount.ToString("0"))) SelectGiftCardAmount(amount);
                GUI.backgroundColor = previous;
            }
            GUI.Label(new Rect(controlX, y + 266, controlWidth, 20), "CUSTOM AMOUNT (USD)", small);
            giftCardCustomAmount = GUI.TextField(new Rect(controlX, y + 290, controlWidth, 40), giftCardCustomAmount);
            // Text that does not parse, such as "abc", leaves giftCardAmount at its last value. A
            // valid entry is rounded to cents with decimal.Round's default to-even rule, so 10.125
            // becomes 10.12.
            if (decimal.TryParse(giftCardCustomAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedAmount))
                giftCardAmount = decimal.Round(parsedAmount, 2);
            // Bounds are inclusive. The label and purchase button reflect giftCardAmount, which
            // may come from earlier text if the current text does not parse.
            bool validAmount = giftCardAmount >= 5m && giftCardAmount <= 500m;
            GUI.Label(new Rect(controlX, y + 336, controlWidth, 38), validAmount ? "Selected: $" + giftCardAmount.ToString("0.00") : "Enter an amount from $5 to $500.", new GUIStyle(small) { wordWrap = true });

            GUI.Label(new Rect(x + 24, imageRect.yMax + 22, width - 48, 48), "Give someone the freedom to create, play, and connect in TorreTor World. The recipient can redeem the card toward Crystals and eligible digital items.", new GUIStyle(small) { wordWrap = true, fontSize = 14 });
            GUI.Box(new Rect(x + 24, imageRect.yMax + 80, width - 48, 54), "PROTOTYPE CHECKOUT — no real payment is processed and no redeemable code is issued.", card);
            // The purchase button is only clickable for an amount within the allowed range.
            GUI.enabled = validAmount;
            if (GUI.Button(new Rect(x + width - 254, y + height - 64, 230, 42), "PURCHASE $" + giftCardAmount.ToString("0.00")))
            {
                // Records the purchase through analytics if that object is set; 0 and the amount
                // converted to double are passed along with the user name and a description.
                analytics?.RecordPurchase(accounts.Current.username, "gift_card", 0, (double)giftCardAmount, "$" + giftCardAmount.ToString("0.00") + " digital gift card prototype");
                notifications.Add("Gift card order", "Your $" + giftCardAmount.ToString("0.00") + " prototype gift card order was recorded. No payment was charged.", "STORE");
                giftCardModalOpen = false;
                ShowToast("$" + giftCardAmount.ToString("0.00") + " gift card order recorded.");
            }
            // Re-enabled before CANCEL so the modal can always be closed, whatever the amount.
            GUI.enabled = true;
            if (GUI.Button(new Rect(x + 24, y + height - 64, 120, 42), "CANCEL")) giftCardModalOpen = false;
        }
    }
}
