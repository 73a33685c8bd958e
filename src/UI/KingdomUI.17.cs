/*
 * Draws the kingdom's immediate-mode GUI panels: a store with search, category filters, publish
 * and Crystal-pack buttons, and a scrolling grid of listing cards; two right-docked guide panels
 * built from one card helper; a toast setter; and a modal bug-report form. The draw methods run on
 * each GUI pass and write fields such as the search text, category and scroll positions, so those
 * values carry over between frames. The bug form starts coroutines that share the bugReportBusy
 * flag. The capture routine stores a PNG path in bugScreenshotPath, and the submit routine either
 * reads that path or runs the capture itself before sending. A separate screenshot routine writes
 * images to disk and reports the result through a toast.
 */
using System.Collections;
using System.Collections.Generic;
using TorreTor.Economy;
using TorreTor.Social;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Redraws the whole store each GUI pass. Purchases and publishing happen inside the button
        /// checks, on the pass where the click is reported.
        /// </summary>
        void DrawMarketPanel()
        {
            // Saves and restores GUI.color so the translucent blue tint applies only to the
            // full-screen backdrop box.
            Color prior = GUI.color;
            GUI.color = new Color(.05f, .1f, .2f, .72f);
            GUI.Box(new Rect(0, 68, Screen.width, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.color = prior;
            // The panel is capped at 1320 px and keeps at least 60 px margins. On a 1920 px
            // screen, width is 1320 and left is (1920-1320)/2 = 300.
            int width = Mathf.Min(1320, Screen.width - 120), height = Screen.height - 112;
            float left = (Screen.width - width) * .5f, top = 82;
            GUI.Box(new Rect(left, top, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(left + 24, top + 18, 310, 30), "CRYSTAL CREATOR STORE", title);
            GUI.Label(new Rect(left + 24, top + 48, 390, 20), "Discover worlds, building kits, props, and game starters", small);
            storeSearch = GUI.TextField(new Rect(left + 360, top + 20, width - 640, 38), storeSearch);
            // Acts as a placeholder: the hint is drawn over the text field only while the search
            // string is null or empty.
            GUI.Label(new Rect(left + 372, top + 28, 120, 20), string.IsNullOrEmpty(storeSearch) ? "Search assets..." : "", small);
            GUI.Box(new Rect(left + width - 248, top + 18, 146, 42), $"◆ {Crystals} Crystals", card);
            // Returns right after closing so no other store controls are drawn or handled in this
            // pass.
            if (GUI.Button(new Rect(left + width - 88, top + 18, 58, 42), new GUIContent("×", "Close — returns to the previous panel."))) { CloseCurrentWindow(); return; }
            float categoryLeft = left + 20, mainLeft = categoryLeft + 186, mainTop = top + 84;
            int mainWidth = width - 226;
            GUI.Box(new Rect(categoryLeft, mainTop, 166, height - 104), GUIContent.none, card);
            GUI.Label(new Rect(categoryLeft + 16, mainTop + 16, 134, 20), "BROWSE", small);
            // Only "Theme Packs" and "Free" narrow the results further down. Selecting any other
            // category just highlights it and shows all search matches.
            string[] categories = { "Featured", "Theme Packs", "Buildings", "Nature", "Game Kits", "Free" };
            for (int i = 0; i < categories.Length; i++)
            {
                Color prior2 = GUI.backgroundColor;
                // The selected category button gets a gold background. The previous colour is
                // restored after each button so the tint does not leak to the next one.
                if (storeCategory == categories[i]) GUI.backgroundColor = new Color(1f, .78f, .18f);
                if (GUI.Button(new Rect(categoryLeft + 14, mainTop + 48 + i * 44, 138, 36), new GUIContent(categories[i], categories[i] + " — filter the store to this category."))) storeCategory = categories[i];
                GUI.backgroundColor = prior2;
            }
            GUI.Label(new Rect(categoryLeft + 16, mainTop + 330, 134, 20), "CREATOR TOOLS", small);
            // Inserting at index 0 puts the published world first in the grid. The price is fixed
            // at 50 and the piece count is the sandbox's current piece total.
            if (GUI.Button(new Rect(categoryLeft + 14, mainTop + 360, 138, 38), new GUIContent("PUBLISH WORLD", "Publish World — lists your current world in the store catalog for others to buy."))) { social.Listings.Insert(0, new MarketListing { title = sandbox.CurrentWorldName, creator = accounts.Current.displayName, diamondPrice = 50, shapeCount = $"{sandbox.Pieces.Count} pieces" }); ShowToast("Your world is now in the store catalog."); }
            // Credits 100 Crystals and, when analytics is present, logs a purchase with the value
            // .99. Without analytics the credit still happens.
            if (GUI.Button(new Rect(categoryLeft + 14, mainTop + 406, 138, 38), new GUIContent("GET CRYSTALS", "Get Crystals — adds 100 prototype Crystals. Does not charge real money."))) { wallet.Credit(100, CrystalTransactionType.Purchase, "Prototype pack"); analytics?.RecordPurchase(accounts.Current.username, "crystal_purchase", 100, .99, "100 Crystal prototype pack"); ShowToast("Added 100 prototype Crystals."); }
            // Search is a case-insensitive substring match on title or creator. A blank search
            // copies the whole list so the filters below never work on social.Listings itself.
            List<MarketListing> listings = string.IsNullOrWhiteSpace(storeSearch) ? new List<MarketListing>(social.Listings) : social.Listings.FindAll(l => l.title.IndexOf(storeSearch, System.StringComparison.OrdinalIgnoreCase) >= 0 || l.creator.IndexOf(storeSearch, System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (storeCategory == "Theme Packs") listings = listings.FindAll(l => l.category == "Theme Packs");
            else if (storeCategory == "Free") listings = listings.FindAll(l => l.diamondPrice == 0);
            // The integer arithmetic truncates the column count and never goes below 2. With
            // mainWidth 1094: (1094-20)/214 = 5 columns.
            int columns = Mathf.Max(2, Mathf.FloorToInt((mainWidth - 20) / 214));
            // Splits the usable width among the columns after 14 px gutters. With 5 columns: (1074
            // - 4*14)/5 = 203 px per card.
            int cardWidth = (mainWidth - 20 - ((columns - 1) * 14)) / columns;
            // Content height is whole rows times 240 px. For example, 11 listings in 5 columns
            // gives 3 rows and 720 px, so the view scrolls only when that exceeds height - 104.
            marketScroll = GUI.BeginScrollView(new Rect(mainLeft, mainTop, mainWidth, height - 104), marketScroll, new Rect(0, 0, mainWidth - 20, Mathf.CeilToInt(listings.Count / (float)columns) * 240f));
            for (int index = 0; index < listings.Count; index++)
            {
                MarketListing listing = listings[index];
                // Row-major placement: index 7 with 5 columns lands in column 2, row 1, at x =
                // 2*(203+14) = 434 and y = 240.
                int column = index % columns, row = index / columns;
                int cardX = column * (cardWidth + 14);
                float cardY = row * 240;
                // Cards are 224 px tall inside a 240 px row pitch, which leaves a 16 px vertical
                // gap.
                GUI.Box(new Rect(cardX, cardY, cardWidth, 224), GUIContent.none, card);
                Rect preview = new Rect(cardX + 10, cardY + 10, cardWidth - 20, 88);
                Texture2D thumbnail = GetStoreThumbnail(listing);
                // Without a thumbnail, the preview shows a glyph and the listing's category. If
                // the category is empty, it shows the currently selected store category instead.
                if (thumbnail != null) GUI.DrawTexture(preview, thumbnail, ScaleMode.ScaleAndCrop);
                else GUI.Box(preview, "◇\n" + ((string.IsNullOrEmpty(listing.category) ? storeCategory : listing.category).ToUpperInvariant()), selectedButton);
                GUI.Label(new Rect(cardX + 12, cardY + 108, cardWidth - 24, 34), listing.title, new GUIStyle(small) { fontSize = 13, wordWrap = true });
                GUI.Label(new Rect(cardX + 12, cardY + 145, cardWidth - 24, 20), "by " + listing.creator, small); GUI.Label(new Rect(cardX + 12, cardY + 166, cardWidth - 24, 18), listing.shapeCount, small);
                GUI.Label(new Rect(cardX + 12, cardY + 193, 90, 22), $"◆ {listing.diamondPrice}", new GUIStyle(small) { fontSize = 13 });
                if (GUI.Button(new Rect(cardX + cardWidth - 76, cardY + 188, 64, 28), new GUIContent("BUY", $"Buy — spends {listing.diamondPrice} Crystals to purchase {listing.title}.")))
                {
                    // A failed debit changes nothing else and only shows the "Not enough Crystals"
                    // toast.
                    if (wallet.Debit(listing.diamondPrice, CrystalTransactionType.MarketplaceBuy, listing.title))
                    {
                        analytics?.RecordPurchase(accounts.Current.username, "marketplace_spend", listing.diamondPrice, 0, listing.title);
                        // Short-circuiting means AddThemePack is called only for listings with a
                        // packId. "placed" is true only when that call succeeds.
                        bool placed = !string.IsNullOrEmpty(listing.packId) && sandbox.AddThemePack(listing.packId);
                        // The notification and the toast both report whether the pack was placed
                        // into the current world.
                        notifications.Add("Store purchase", placed ? listing.title + " was placed in " + sandbox.CurrentWorldName + "." : "Purchased " + listing.title + ".", "STORE");
                        ShowToast(placed ? "Purchased and placed " + listing.title + "!" : "Purchased " + listing.title);
                    }
                    else ShowToast("Not enough Crystals.");
                }
            }
            GUI.EndScrollView();
        }
        /// <summary>
        /// Caches by resource path and also stores null results, so a missing resource is loaded
        /// only once and later calls return null from the cache. Listings with no resource name
        /// skip the cache entirely.
        /// </summary>
        Texture2D GetStoreThumbnail(MarketListing listing)
        {
            if (listing == null || string.IsNullOrWhiteSpace(listing.thumbnailResource)) return null;
            if (storeThumbnailCache.TryGetValue(listing.thumbnailResource, out Texture2D cached)) return cached;
            Texture2D texture = Resources.Load<Texture2D>(listing.thumbnailResource);
            storeThumbnailCache[listing.thumbnailResource] = texture;
            return texture;
        }

        /// <summary>
        /// A 540 px panel docked to the right edge below the 68 px top bar. Its scroll content is a
        /// fixed 1060 px, which fits the twelve cards at 84 px each (1008 px).
        /// </summary>
        void DrawHelpPanel()
        {
            float right = Screen.width - 540f;
            GUI.Box(new Rect(right, 68, 540, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(right + 22, 86, 496, 30), "HOW TO PLAY — SIMPLE GUIDE", title);
            GUI.Label(new Rect(right + 22, 118, 496, 24), "You do not need to know coding or 3D software. Start small and experiment!", small);
            helpScroll = GUI.BeginScrollView(new Rect(right + 20, 152, 500, Screen.height - 172), helpScroll, new Rect(0, 0, 476, 1060));
            float y = 0;
            HelpCard(ref y, "1. START A WORLD", "Open WORLDS. Type a name and press Create. Every world is separate, so you can make a town, game, hangout, or experiment without changing your other worlds.");
            HelpCard(ref y, "2. LOOK AROUND", "Hold Alt and the middle mouse button to turn the camera. Hold only the middle mouse button to slide the view. Roll the mouse wheel to zoom in or out.");
            HelpCard(ref y, "3. ADD AND EDIT SHAPES", "Open BUILD and add a cube, ball, cylinder, or capsule. Click an item to select it. Press W to move, E to turn, or R to resize. Drag the mouse to make the change. Hold Ctrl to snap neatly to the grid.");
            HelpCard(ref y, "4. RIGHT-CLICK MENU", "Right-click any object for quick editing. You can make its X, Y, or Z side bigger or smaller, duplicate it, reset it, delete it, or open its color controls.");
            HelpCard(ref y, "5. COLORS AND TEXTURES", "Select an item to open Color Studio. Move the red, green, and blue sliders to make any color. You can also add brick, grass, stone, wood, checker, or road patterns.");
            HelpCard(ref y, "6. BUILD A CITY", "Open CITY for ready-made roads, houses, towers, shops, trees, parks, water, and lamps. These are still made from simple parts, so you can change every piece. Expand Ground gives you more building space. Add Skydome + Sun creates a bright outdoor sky.");
            HelpCard(ref y, "7. SMOKE, FIRE, AND WATER", "Add Smoke above a chimney or Fire inside a fireplace. They move automatically. Water has bright cartoon wave lines. Select these pieces if you want to move or recolor them.");
            HelpCard(ref y, "8. MAKE A SIMPLE GAME", "Open GAME and drag a Player Spawn, Collectible, Hazard, Goal, or Moving Platform onto the world. Add at least one spawn and goal, then press Playtest Game. Use W, A, S, and D to walk.");
            HelpCard(ref y, "9. FRIENDS AND CHAT", "Open SOCIAL. Find Friends searches for players. Direct Messages lets you talk privately. Community is the public group chat. You can invite an online friend into the world you are currently building.");
            HelpCard(ref y, "10. WHO CAN SEE YOUR WORLD", "In SOCIAL > COMMUNITY choose Private, Friends, or Public. Private is invite-only. Friends lets your friends find it. Public lets everyone discover it. Press Save after changing this setting.");
            HelpCard(ref y, "11. STORE AND CRYSTALS", "The STORE shows creations in a tidy grid with the item name, maker, price, and number of pieces. Crystals are the game currency. Buying Crystals and cashing out are prototypes right now and do not charge or pay real money.");
            HelpCard(ref y, "12. SAVE YOUR WORK", "Press SAVE often. Return to WORLDS to open another saved world. If a key does nothing, click once inside the Game window so Unity knows you want to control the game.");
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one 76 px card at the caller's y and advances y by 84, leaving an 8 px gap.
        /// Passing y by ref lets successive calls stack cards without tracking offsets.
        /// </summary>
        void HelpCard(ref float y, string heading, string body)
        {
            GUI.Box(new Rect(0, y, 468, 76), GUIContent.none, card);
            GUI.Label(new Rect(14, y + 8, 440, 20), heading, small);
            GUI.Label(new Rect(14, y + 29, 440, 40), body, helpBody);
            y += 84;
        }

        /// <summary>
        /// Uses the same docking as the help panel with a taller fixed content height. Two headings
        /// at 26 px, fourteen cards at 84 px and a 10 px spacer total 1238 px, under the 1260 px
        /// scroll area.
        /// </summary>
        void DrawLearningCenterPanel()
        {
            float right = Screen.width - 540f;
            GUI.Box(new Rect(right, 68, 540, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(right + 22, 86, 496, 30), "LEARNING CENTER", title);
            GUI.Label(new Rect(right + 22, 118, 496, 24), "Short, practical tips — not rules. Break any of these on purpose once you know why.", small);
            learningScroll = GUI.BeginScrollView(new Rect(right + 20, 152, 500, Screen.height - 172), learningScroll, new Rect(0, 0, 476, 1260));
            float y = 0;
            GUI.Label(new Rect(0, y, 460, 22), "🧱  GOOD 3D PRACTICES", small);
            y += 26;
            HelpCard(ref y, "KEEP SHAPES SIMPLE", "Build with cubes, cylinders, and capsules combined rather than one lumpy custom mesh. Simple parts are easier to recolor, resize, and reuse later.");
            HelpCard(ref y, "MATCH YOUR SCALE", "Compare new pieces to your avatar or a nearby door before placing dozens of copies. A tree twice the right size reads as 'wrong' even if nothing else is.");
            HelpCard(ref y, "PICK THE RIGHT COLLIDER", "Use BOX for simple shapes — it is cheap and usually close enough. Save MESH for objects the player needs to touch precisely, like a ramp or archway.");
            HelpCard(ref y, "SET YOUR PIVOT", "Use PIVOT BOTTOM on anything that stands on the ground, like trees or props. It makes placing and stacking objects predictable instead of fighting gravity.");
            HelpCard(ref y, "AVOID Z-FIGHTING", "Two identically sized flat faces sitting exactly on top of each other flicker in the render. Nudge one slightly, or use a slightly larger/smaller size instead.");
            HelpCard(ref y, "REUSE, DON'T DUPLICATE BLINDLY", "Fifty unique hand-edited rocks cost more to load than fifty copies of two or three good rock shapes. Vary color and rotation instead of geometry.");
            HelpCard(ref y, "LIGHT IT ON PURPOSE", "Pure white or pure black materials look flat under any lighting. Nudge colors just off the extremes so shading and highlights have something to work with.");
            // The extra 10 px separates the last practice card from the second section heading.
            y += 10;
            GUI.Label(new Rect(0, y, 460, 22), "🗺  GOOD LEVEL-MAKING PRACTICES", small);
            y += 26;
            HelpCard(ref y, "START SMALL, THEN EXPAND", "Block out one small area you can walk end-to-end in under a minute before using Expand Ground. A great small space beats a huge empty one.");
            HelpCard(ref y, "GIVE PLAYERS A LANDMARK", "A tall tower, bright color, or unique shape visible from far away helps players orient themselves. Featureless flat ground is the easiest thing to get lost in.");
            HelpCard(ref y, "BREAK UP FLAT GROUND", "Hills, sunken paths, and raised platforms make a world feel real and give the camera something interesting to frame. Totally flat terrain reads as unfinished.");
            HelpCard(ref y, "SPAWN SOMEWHERE SAFE", "Place Player Spawn away from hazards, water edges, and steep drops. The first five seconds of Playtest shape whether someone wants to keep exploring.");
            HelpCard(ref y, "KEEP THE MAIN PATH CLEAR", "If there's an obvious route to a Goal or landmark, don't block it with decoration. Put detail beside the path, not in it.");
            HelpCard(ref y, "PLAYTEST YOUR OWN WORLD OFTEN", "Press Playtest Game every time you add something significant. Things that look right from the build camera often feel very different at eye level.");
            HelpCard(ref y, "SAVE BEFORE YOU EXPERIMENT", "Press Save before a big change you might not like. It's much easier to try something bold when undoing it is one click away.");
            GUI.EndScrollView();
        }

        /// <summary>
        /// Replaces any toast already showing and sets its expiry 2.5 seconds after the current
        /// Time.time.
        /// </summary>
        void ShowToast(string text)
        {
            toast = text;
            toastUntil = Time.time + 2.5f;
        }

        /// <summary>
        /// While the form is closed, this only offers the entry button, and only when
        /// toolkitChromeReady is false. While open, it draws a modal form over a dimmed screen.
        /// </summary>
        void DrawBugReporter()
        {
            if (!bugReportOpen)
            {
                // The button's x is clamped to 360–520 px of (screen width - 650), then offset by
                // 108. On a 1920 px screen it sits at 520 + 108 = 628.
                if (!toolkitChromeReady && GUI.Button(new Rect(Mathf.Max(360, Mathf.Min(520, Screen.width - 650)) + 108, 15, 82, 38), new GUIContent("🐞 BUG", "Report a bug — describe the problem and optionally attach a screenshot."), candyButton)) bugReportOpen = true;
                return;
            }
            // Draws the white texture tinted to 55% black to dim everything behind the form.
            // GUI.color is then reset to white for the form itself.
            GUI.color = new Color(0, 0, 0, .55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            float left = (Screen.width - 570f) * .5f;
            // Centres the 600 px form vertically but keeps it at least 22 px from the top on short
            // screens.
            float top = Mathf.Max(22f, (Screen.height - 600f) * .5f);
            GUI.Box(new Rect(left, top, 570, 600), GUIContent.none, loginPanel);
            GUI.Label(new Rect(left + 42, top + 24, 486, 34), "REPORT A BUG", new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, fontSize = 23 });
            // The close button still draws while busy, but clicks are ignored so a capture or send
            // in progress cannot be hidden mid-run.
            if (GUI.Button(new Rect(left + 570 - 48, top + 14, 32, 32), "×") && !bugReportBusy) bugReportOpen = false;

            float y = top + 76;
            GUI.Label(new Rect(left + 44, y, 482, 20), "SHORT TITLE", loginLabel);
            bugTitle = GUI.TextField(new Rect(left + 44, y + 24, 482, 38), bugTitle, loginField);
            y += 76;
            GUI.Label(new Rect(left + 44, y, 482, 20), "WHAT HAPPENED? INCLUDE STEPS WE CAN REPEAT", loginLabel);
            bugSteps = GUI.TextArea(new Rect(left + 44, y + 24, 482, 126), bugSteps, card);
            y += 164;
            GUI.Label(new Rect(left + 44, y, 482, 20), "WHAT DID YOU EXPECT TO HAPPEN?", loginLabel);
            bugExpected = GUI.TextArea(new Rect(left + 44, y + 24, 482, 82), bugExpected, card);
            y += 120;
            // Disables the capture button while a coroutine holds bugReportBusy, so a second
            // capture cannot start from here.
            GUI.enabled = !bugReportBusy;
            if (GUI.Button(new Rect(left + 44, y, 190, 36), bugReportBusy ? "CAPTURING…" : "TAKE SCREENSHOT")) StartCoroutine(CaptureBugScreenshotRoutine());
            GUI.enabled = true;
            // The toggle's label changes to show a ready state once a screenshot path has been
            // stored.
            bugIncludeScreenshot = GUI.Toggle(new Rect(left + 246, y + 5, 280, 28), bugIncludeScreenshot, string.IsNullOrEmpty(bugScreenshotPath) ? " Attach screenshot" : " Screenshot ready ✓");
            y += 48;
            GUI.Label(new Rect(left + 44, y, 482, 46), "The report automatically includes the current world, app version, platform, and selected object so the problem is easier to reproduce.", new GUIStyle(small) { wordWrap = true });
            y += 54;
            GUI.enabled = !bugReportBusy;
            if (GlossyButton(new Rect(left + 44, y, 482, 46), bugReportBusy ? "CAPTURING…" : "SEND BUG REPORT", candyButton))
            {
                // Only the title and the steps are required. The expected-behaviour field may be
                // left blank.
                if (string.IsNullOrWhiteSpace(bugTitle) || string.IsNullOrWhiteSpace(bugSteps)) bugReportMessage = "Add a short title and tell us what happened.";
                else StartCoroutine(SubmitBugReportRoutine());
            }
            GUI.enabled = true;
            // Status text from validation and the coroutines is drawn near the bottom edge of the
            // 600 px form.
            if (!string.IsNullOrWhiteSpace(bugReportMessage)) GUI.Label(new Rect(left + 44, top + 600 - 42, 482, 30), bugReportMessage, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
        }

        /// <summary>
        /// Runs once per click. The busy flag makes a repeat start exit immediately.
        /// </summary>
        IEnumerator SubmitBugReportRoutine()
        {
            if (bugReportBusy) yield break;
            bugReportBusy = true;
            bugReportMessage = bugIncludeScreenshot ? "Capturing screenshot…" : "Sending report…";
            string attachment = null;
            if (bugIncludeScreenshot)
            {
                // A missing path, or a file deleted since capture, triggers a fresh capture before
                // sending.
                if (string.IsNullOrEmpty(bugScreenshotPath) || !System.IO.File.Exists(bugScreenshotPath))
                {
                    // Clears the busy flag before yielding to the capture routine, which exits at
                    // once if the flag is set. Yielding an IEnumerator runs that routine to
                    // completion before this one resumes.
                    bugReportBusy = false;
                    yield return CaptureBugScreenshotRoutine();
                    bugReportBusy = true;
                }
                // The capture can fail and leave the path empty, so the file is checked again and
                // the report goes without an attachment in that case.
                if (!string.IsNullOrEmpty(bugScreenshotPath) && System.IO.File.Exists(bugScreenshotPath)) attachment = bugScreenshotPath;
            }
            // Describes the selected piece by its shape and model source path, or "None" when
            // nothing is selected.
            string selected = sandbox.Selected != null ? $"{sandbox.Selected.Shape} / {sandbox.Selected.ModelSourcePath}" : "None";
            // Trims the user's text and appends diagnostics about the world, selection, edit mode,
            // engine and app versions, platform and resolution.
            string body = $"WHAT HAPPENED\n{bugSteps.Trim()}\n\nEXPECTED\n{bugExpected.Trim()}\n\nDIAGNOSTICS\nWorld: {sandbox.CurrentWorldName}\nSelected: {selected}\nMode: {(sandbox.EditPolyEnabled ? "Edit Poly" : "Creator")}\nUnity: {Application.unityVersion}\nApp: {Application.version}\nPlatform: {Application.platform}\nResolution: {Screen.width}x{Screen.height}";
            analytics?.SubmitFeedback(accounts.Current.username, "BUG: " + bugTitle.Trim(), body, attachment);
            bugReportBusy = false;
            bugReportOpen = false;
            // Clears the text fields, status message and screenshot path so the next report starts
            // empty and takes a new capture.
            bugTitle = bugSteps = bugExpected = bugReportMessage = bugScreenshotPath = "";
            ShowToast("Bug report sent with diagnostics" + (attachment != null ? " and screenshot." : "."));
        }

        /// <summary>
        /// Sets hideUIForScreenshot, then waits one frame and the end of the next frame so the grab
        /// happens after a full render with that flag set.
        /// </summary>
        IEnumerator CaptureBugScreenshotRoutine()
        {
            if (bugReportBusy) yield break;
            bugReportBusy = true;
            bugReportMessage = "Capturing the 3D view…";
            hideUIForScreenshot = true;
            yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D image = null;
            try
            {
                image = ScreenCapture.CaptureScreenshotAsTexture();
                string directory = System.IO.Path.Combine(Application.persistentDataPath, "TorreTor", "BugReports");
                System.IO.Directory.CreateDirectory(directory);
                // The name is a local timestamp to the second plus the first 6 hex digits of a new
                // GUID, so two captures in the same second get different files.
                bugScreenshotPath = System.IO.Path.Combine(directory, $"bug-{System.DateTime.Now:yyyyMMdd-HHmmss}-{System.Guid.NewGuid().ToString("N").Substring(0, 6)}.png");
                System.IO.File.WriteAllBytes(bugScreenshotPath, image.EncodeToPNG());
                // A successful capture switches attachment on. On failure the path is cleared so
                // the submit routine sends without an attachment.
                bugIncludeScreenshot = true;
                bugReportMessage = "Screenshot captured and ready to attach.";
            }
            catch (System.Exception exception)
            {
                bugScreenshotPath = "";
                bugReportMessage = "Screenshot failed: " + exception.Message;
            }
            finally
            {
                // The finally block destroys the captured texture and releases both flags even
                // when capture or writing throws, so the form never stays stuck busy.
                if (image != null) Destroy(image);
                hideUIForScreenshot = false;
                bugReportBusy = false;
            }
        }

        /// <summary>
        /// Ignores the request while hideUIForScreenshot is already set, which covers both
        /// screenshot routines while they are capturing.
        /// </summary>
        public void TakeScreenshot()
        {
            if (!hideUIForScreenshot) StartCoroutine(TakeScreenshotRoutine());
        }

        /// <summary>
        /// Uses the same two-step wait as the bug capture. Only the grab and PNG encoding are
        /// inside the try, and the texture is freed as soon as it has been encoded.
        /// </summary>
        IEnumerator TakeScreenshotRoutine()
        {
            hideUIForScreenshot = true;
            yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D image = null;
            byte[] png = null;
            string error = null;
            try { image = ScreenCapture.CaptureScreenshotAsTexture(); png = image.EncodeToPNG(); }
            catch (System.Exception exception) { error = exception.Message; }
            finally { if (image != null) Destroy(image); }
            // The UI flag is cleared before the file is written, so the interface returns even if
            // encoding failed.
            hideUIForScreenshot = false;
            if (png == null) { ShowToast("Screenshot failed: " + (error ?? "unknown error")); yield break; }
            string directory = System.IO.Path.Combine(Application.persistentDataPath, "TorreTor", "Screenshots");
            System.IO.Directory.CreateDirectory(directory);
            // The timestamp uses dashes and underscores, but the world name can contain any
            // characters.
            string safeName = $"{sandbox.CurrentWorldName}_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png";
            // Replaces every character the OS rejects in file names with '_'. For example,
            // "My:World" becomes "My_World".
            foreach (char invalid in System.IO.Path.GetInvalidFileNameChars()) safeName = safeName.Replace(invalid, '_');
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, safeName), png);
            ShowToast("Screenshot saved to " + directory);
        }
    }
}
