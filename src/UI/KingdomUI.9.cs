/*
 * Draws the IMGUI Worlds, Explore and modelling-tools panels of the partial KingdomUI, and runs
 * the cloud account and library requests they start. The Explore panel shows either this device's
 * public worlds or, once a cloud sign-in succeeds, the shared cloud library. The async handlers
 * set cloudBusy before awaiting CloudWorldService and clear it afterwards, and the draw code
 * disables request buttons while that flag is set. Successful sign-in, sign-up and publish all end
 * in RefreshCloudWorlds, which fills cloudWorlds for DrawExploreCards. DrawExploreCards returns
 * the index of the card whose Open button was clicked, and its caller opens or imports that world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.World;
using TorreTor.Social;
using UnityEngine;

namespace TorreTor.UI
{
	public sealed partial class KingdomUI : MonoBehaviour
	{
		/// <summary>
		/// Only the username is trimmed, so a password with leading or trailing spaces is sent
		/// unchanged. On success both password fields are emptied, so they do not stay filled while
		/// signed in, and the library is fetched. On failure the service's message is left in
		/// cloudAuthError for DrawCloudSignIn to show under the form.
		/// </summary>
		private async void DoCloudSignIn()
		{
			cloudBusy = true; cloudAuthError = "";
			var (success, message) = await CloudWorldService.SignInAsync(cloudUsername.Trim(), cloudPassword);
			cloudBusy = false;
			if (success) { cloudPassword = cloudConfirm = ""; RefreshCloudWorlds(); }
			else cloudAuthError = message;
		}

		/// <summary>
		/// The confirm check runs before any request, so a mismatch costs no network call.
		/// cloudBusy has already been set at that point, so it is cleared again before the early
		/// return; otherwise the form's buttons would stay disabled.
		/// </summary>
		private async void DoCloudSignUp()
		{
			cloudBusy = true; cloudAuthError = "";
			if (cloudPassword != cloudConfirm) { cloudBusy = false; cloudAuthError = "Passwords do not match."; return; }
			var (success, message) = await CloudWorldService.SignUpAsync(cloudUsername.Trim(), cloudPassword);
			cloudBusy = false;
			if (success) { cloudPassword = cloudConfirm = ""; RefreshCloudWorlds(); }
			else cloudAuthError = message;
		}

		/// <summary>
		/// The same name is used both for the captured world data and as the publisher. It is the
		/// local account's display name, or LastCloudUsername when no local account is current.
		/// </summary>
		private async void DoCloudPublish()
		{
			cloudBusy = true; cloudStatus = "Publishing…";
			var (success, message) = await CloudWorldService.PublishWorldAsync(
				sandbox.CaptureWorldData(accounts.Current?.displayName ?? CloudWorldService.LastCloudUsername),
				accounts.Current?.displayName ?? CloudWorldService.LastCloudUsername);
			cloudBusy = false;
			// RefreshCloudWorlds leaves cloudStatus alone, so this success text stays visible
			// while the refreshed library loads the new entry.
			if (success) { cloudStatus = "Published! Everyone can find it in Explore → Cloud."; ShowToast("Published to the cloud!"); RefreshCloudWorlds(); }
			else { cloudStatus = message; ShowToast("Cloud publish failed — see status text."); }
		}

		/// <summary>
		/// Memoises per world id whatever LoadWorldThumbnail returns, null included, so the loader
		/// runs at most once per id rather than on every repaint of the Explore cards.
		/// </summary>
		private Texture2D GetWorldThumbnail(string id)
		{
			if (thumbnailCache.TryGetValue(id, out Texture2D cached)) return cached;
			var tex = sandbox.LoadWorldThumbnail(id);
			thumbnailCache[id] = tex;
			return tex;
		}

		/// <summary>
		/// The IMGUI twin of the toolkit Worlds panel (KingdomUI.4.cs), with its texts and calls.
		/// It is drawn under the LeftPanelShift translation, so x 88 lands at screen x 180, where
		/// the toolkit panel docks its 480 px column. The list is read again on every pass, as My
		/// Looks is, so a save from the rail shows without a refresh step.
		/// </summary>
		private void DrawWorldsPanel()
		{
			GUI.Box(new Rect(88, 68, 480, Screen.height - 68), GUIContent.none, GUI.skin.box);
			GUI.Label(new Rect(108, 84, 320, 30), "MY WORLDS", title);
			GUI.Label(new Rect(108, 114, 440, 20), "Create as many worlds as you like. Each world saves independently.", small);
			// previousPanel is recorded before switching, so that closing Explore can return here.
			if (GUI.Button(new Rect(448, 82, 100, 34), new GUIContent("Explore", "Explore — browse worlds other players have made public."), selectedButton)) { previousPanel = panel; panel = Panel.Explore; }
			newWorldName = GUI.TextField(new Rect(108, 142, 440, 34), newWorldName);
			// NewWorld takes either a bool (grass or bare) or a GroundStyle; these three buttons
			// use both overloads with the name typed above.
			if (GUI.Button(new Rect(108, 184, 144, 38), new GUIContent("🌱 Start with Grass", "New World — creates a world named above with a grass ground already laid down."))) sandbox.NewWorld(newWorldName, true);
			if (GUI.Button(new Rect(260, 184, 140, 38), new GUIContent("🪨 Cobblestone", "New World — creates a world with a tiled cobblestone ground and matching normal map."))) sandbox.NewWorld(newWorldName, GroundStyle.Cobblestone);
			if (GUI.Button(new Rect(408, 184, 140, 38), new GUIContent("Start Blank", "New World — creates a world named above with a bare, ungrassed ground plane."))) sandbox.NewWorld(newWorldName, false);
			(string label, WorldTemplate template, string tooltip)[] templates =
			{
				("🔫 FPS", WorldTemplate.FirstPersonShooter, "A first-person arena with cover, pickups, hazards, and an exit goal."),
				("⚔ RPG", WorldTemplate.Rpg, "A fantasy quest path with ruins, treasure, danger, and a destination."),
				("⬆ 2D", WorldTemplate.Platformer2D, "A side-view platform course with jumps, moving blocks, stars, and a finish."),
				("🕹 Arcade", WorldTemplate.Arcade, "A bright score-chasing obstacle lane made for quick play."),
				("🌾 Farm", WorldTemplate.Farm, "A cozy farm with a barn, crop rows, fences, and collectable produce."),
				("🏙 City", WorldTemplate.City, "A city block with roads, sidewalks, buildings, a park, and a playable route."),
				("🏎 Race", WorldTemplate.Racecar, "A looping race track with a drivable Roadster, checkpoints, barriers, and a finish."),
				("🥊 Fight", WorldTemplate.Fighting, "A fighting arena with two corners, pickups, danger zones, and a win objective.")
			};
			// Four templates a row, 112 px apart; the name is read at click time, as in the toolkit.
			for (int i = 0; i < templates.Length; i++)
				if (GUI.Button(new Rect(108 + i % 4 * 112, 232 + i / 4 * 44, 104, 38), new GUIContent(templates[i].label, templates[i].tooltip))) sandbox.CreateWorldTemplate(templates[i].template, newWorldName);

			GUI.Label(new Rect(108, 326, 440, 20), "MY SAVED WORLDS", small);
			List<WorldData> worlds = sandbox.ListWorlds(accounts.CurrentIdentity);
			// Returning here skips BeginScrollView entirely, so no unmatched EndScrollView is
			// reached.
			if (worlds.Count == 0) { GUI.Label(new Rect(108, 352, 440, 40), "No saved worlds yet.\nBuild something, then press Save.", small); return; }
			// Each card takes 76 px of content height (a 68 px box plus an 8 px gap). For example,
			// 5 worlds give a 380 px scroll area inside a viewport that ends 16 px above the
			// screen bottom.
			worldsScroll = GUI.BeginScrollView(new Rect(100, 350, 460, Screen.height - 366), worldsScroll, new Rect(0, 0, 436, worlds.Count * 76));
			for (int i = 0; i < worlds.Count; i++)
			{
				// The id is captured before the buttons so that Open and Delete act on this row's
				// world, whatever the index does later.
				string worldId = worlds[i].id;
				GUI.Box(new Rect(0, i * 76, 436, 68), GUIContent.none, card);
				GUI.Label(new Rect(12, i * 76 + 10, 230, 24), worlds[i].worldName, new GUIStyle(small) { fontSize = 14, fontStyle = FontStyle.Bold });
				GUI.Label(new Rect(12, i * 76 + 36, 230, 20), $"{worlds[i].pieces.Count} objects", small);
				if (GUI.Button(new Rect(250, i * 76 + 16, 84, 36), new GUIContent("Open", "Open — loads this world so you can keep building or play in it.")))
				{
					// Opening a world clears any pending delete confirmation, so a later click on
					// an old row cannot delete it by surprise.
					deleteArmedWorldId = null;
					sandbox.OpenWorld(worldId);
				}
				// Only one world can be armed at a time; arming another, or opening any world,
				// disarms the previous one. The armed button turns red, like the toolkit's btn-red.
				bool armed = deleteArmedWorldId == worldId;
				// The background colour is saved and restored at the end of each row, so the red
				// tint of an armed button does not spread to the cards drawn after it.
				Color old = GUI.backgroundColor;
				if (armed) GUI.backgroundColor = new Color(1f, 0.35f, 0.35f);
				if (GUI.Button(new Rect(342, i * 76 + 16, 84, 36), new GUIContent(armed ? "Confirm?" : "🗑 Delete", armed
					? "Click again to permanently delete this world. This cannot be undone."
					: "Delete — permanently removes this saved world.")))
				{
					// Deleting takes two clicks: the first arms this id, and the second, on the
					// same row, deletes it and disarms.
					if (armed) { sandbox.DeleteWorld(worldId, accounts.CurrentIdentity); deleteArmedWorldId = null; }
					else deleteArmedWorldId = worldId;
				}
				GUI.backgroundColor = old;
			}
			GUI.EndScrollView();
		}

		/// <summary>
		/// Full-screen public world library: the public worlds of this device (PUBLISH, "Published
		/// Sites") and the cloud library everyone shares ("Explore → Cloud").
		/// </summary>
		private void DrawExplorePanel()
		{
			// Esc is consumed before anything draws, as in the Gallery, so no field below takes it.
			if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Event.current.Use(); CloseCurrentWindow(); return; }
			// The backdrop starts at y 68, under the top bar, and is cropped to fill rather than
			// stretched.
			if (exploreBackdropTexture != null) GUI.DrawTexture(new Rect(0f, 68f, Screen.width, Screen.height - 68f), exploreBackdropTexture, ScaleMode.ScaleAndCrop);
			// The panel is at most 1320 px wide and is centred with at least 60 px on each side.
			// On a 1920 px screen it is 1320 px wide at x 300; on a 1280 px screen it is 1160 px
			// wide at x 60.
			float width = Mathf.Min(1320f, Screen.width - 120f), height = Screen.height - 112f, x = (Screen.width - width) / 2f, y = 82f;
			GUI.Box(new Rect(x, y, width, height), GUIContent.none, exploreGlassPanel);
			// These styles are rebuilt on every call from small and title, with the Explore text
			// colours laid over them.
			GUIStyle text = new GUIStyle(small) { wordWrap = true, normal = { textColor = exploreTextColor } };
			GUIStyle muted = new GUIStyle(text) { normal = { textColor = exploreMutedTextColor } };
			GUI.Label(new Rect(x + 24f, y + 18f, 420f, 30f), "EXPLORE WORLDS", new GUIStyle(title) { normal = { textColor = exploreTextColor } });
			GUI.Label(new Rect(x + 24f, y + 50f, 520f, 20f), "Browse worlds other players have made public.", muted);
			if (GUI.Button(new Rect(x + width - 88f, y + 18f, 58f, 42f), new GUIContent("×", "Close — returns to the previous panel."))) { CloseCurrentWindow(); return; }

			// The rail switches between the two libraries; each switch starts again at page one.
			Rect area = new Rect(x + 232f, y + 96f, width - 256f, height - 116f);
			// The selected rail style goes to whichever tab is active: this button gets it when
			// exploreCloudTab is false, and the Cloud button below when it is true.
			if (GUI.Button(new Rect(x + 20f, area.y, 192f, 46f), new GUIContent("🏠 PUBLISHED SITES", "Published Sites — worlds made public on this device with PUBLISH."),
				exploreCloudTab ? exploreRailButton : exploreRailButtonSelected)) { exploreCloudTab = false; explorePage = 0; }
			if (GUI.Button(new Rect(x + 20f, area.y + 54f, 192f, 46f), new GUIContent("☁ CLOUD", "Cloud — the public world library everyone shares, through a TorreTor cloud account."),
				exploreCloudTab ? exploreRailButtonSelected : exploreRailButton)) { exploreCloudTab = true; explorePage = 0; }

			if (!exploreCloudTab)
			{
				// Only worlds whose visibility is Public appear here; private saves from the same
				// list stay in My Worlds.
				List<WorldData> sites = sandbox.ListWorlds(accounts.CurrentIdentity).Where(world => world.visibility == WorldVisibility.Public).ToList();
				// The describe lambda is called only for the cards on the current page, so
				// thumbnails are requested only for visible worlds.
				int site = DrawExploreCards(area, sites.Count, i => (sites[i].worldName, $"{sites[i].pieces.Count} objects  •  {sites[i].category}", sites[i].description, GetWorldThumbnail(sites[i].id)),
					"No published sites yet. Press PUBLISH to make the world you are building public.", text, muted);
				if (site >= 0) { sandbox.OpenWorld(sites[site].id); CloseCurrentWindow(); }
				return;
			}
			// While signed out, the Cloud tab shows only the sign-in form, and none of the library
			// code below runs.
			if (!CloudWorldService.IsSignedIn) { DrawCloudSignIn(area, text, muted); return; }

			// Both labels stop 520 px short of the right edge, leaving room for the REFRESH,
			// PUBLISH and SIGN OUT buttons.
			GUI.Label(new Rect(area.x, area.y, area.width - 520f, 22f), "☁ Signed in as " + CloudWorldService.LastCloudUsername, text);
			GUI.Label(new Rect(area.x, area.y + 24f, area.width - 520f, 22f), cloudStatus, muted);
			// Requests run in the background; while cloudBusy is set their buttons are disabled, so
			// a second click cannot start a second request.
			GUI.enabled = !cloudBusy;
			if (GUI.Button(new Rect(area.xMax - 512f, area.y, 120f, 40f), new GUIContent("⟳ REFRESH", "Refresh — loads the newest public worlds."))) RefreshCloudWorlds();
			if (GUI.Button(new Rect(area.xMax - 384f, area.y, 250f, 40f), new GUIContent(publishFormOpen ? "CANCEL PUBLISH" : "⇪ PUBLISH THIS WORLD",
				"Publish — puts the world you are building in the public cloud library."), selectedButton)) publishFormOpen = !publishFormOpen;
			// GUI.enabled is restored before SIGN OUT, so signing out stays possible even while a
			// request is running.
			GUI.enabled = true;
			if (GUI.Button(new Rect(area.xMax - 126f, area.y, 126f, 40f), new GUIContent("SIGN OUT", "Sign Out — leaves your TorreTor cloud account on this device.")))
			{
				CloudWorldService.SignOut();
				// Clearing cloudWorldsLoaded means the next sign-in fetches the library again. The
				// return stops the rest of the signed-in layout from drawing this frame.
				cloudWorlds.Clear(); cloudWorldsLoaded = false; publishFormOpen = false;
				return;
			}
			// The library is fetched once after sign-in; REFRESH and a publish load it again.
			if (!cloudWorldsLoaded && !cloudBusy) RefreshCloudWorlds();

			// listTop is where the cards start. It moves down when the publish form is open.
			float listTop = area.y + 56f;
			if (publishFormOpen)
			{
				GUI.Box(new Rect(area.x, listTop, area.width, 126f), GUIContent.none, card);
				GUI.Label(new Rect(area.x + 16f, listTop + 12f, area.width - 300f, 22f), $"PUBLISH \"{sandbox.CurrentWorldName}\"  •  {sandbox.Pieces.Count} objects", text);
				GUI.Label(new Rect(area.x + 16f, listTop + 38f, area.width - 300f, 20f), "DESCRIPTION (OPTIONAL)", muted);
				// The description is the world's own, so it is also kept by the next local save.
				string description = GUI.TextField(new Rect(area.x + 16f, listTop + 60f, area.width - 300f, 36f), sandbox.CurrentWorldDescription);
				// The world's metadata is written only when the text actually changes, not on
				// every repaint. The category is passed through unchanged.
				if (description != sandbox.CurrentWorldDescription) sandbox.SetWorldMetadata(description, sandbox.CurrentWorldCategory);
				GUI.Label(new Rect(area.x + 16f, listTop + 100f, area.width - 300f, 20f), "Publishing again replaces your earlier entry.", muted);
				GUI.enabled = !cloudBusy;
				if (GUI.Button(new Rect(area.xMax - 266f, listTop + 52f, 250f, 46f), new GUIContent("PUBLISH TO CLOUD", "Publish to Cloud — everyone can find and open it in Explore → Cloud."), selectedButton))
				{
					// The form is closed before the request starts, so the result shows in
					// cloudStatus above the list and not inside the form.
					publishFormOpen = false;
					DoCloudPublish();
				}
				GUI.enabled = true;
				// Moves the list down by 138 px: the form's 126 px box plus a 12 px gap.
				listTop += 138f;
			}
			// Cloud summaries carry no picture, so each cloud card shows the globe placeholder.
			// The empty text tells apart "still loading" and "loaded but nothing published".
			int opened = DrawExploreCards(new Rect(area.x, listTop, area.width, area.yMax - listTop), cloudWorlds.Count,
				i => (cloudWorlds[i].worldName, $"by {cloudWorlds[i].creator}  •  {cloudWorlds[i].pieceCount} objects  •  {cloudWorlds[i].category}", cloudWorlds[i].description, null),
				cloudWorldsLoaded ? "No public worlds yet — publish yours first!" : "Loading public worlds…", text, muted);
			// A visited world gets a session id of its own (ImportSessionWorld), so it never
			// overwrites a saved world; a world that fails to load leaves its reason in the status.
			if (opened >= 0 && sandbox.ImportSessionWorld(cloudWorlds[opened].worldJson)) { ShowToast($"Opened {cloudWorlds[opened].worldName} from the cloud."); CloseCurrentWindow(); }
		}

		private void DrawCloudSignIn(Rect area, GUIStyle text, GUIStyle muted)
		{
			// The form column is at most 420 px wide and narrows with the area, keeping 24 px
			// margins on each side.
			float x = area.x + 24f, y = area.y + 8f, w = Mathf.Min(420f, area.width - 48f);
			GUI.Label(new Rect(x, y, w, 28f), cloudSignUpMode ? "CREATE A CLOUD ACCOUNT" : "SIGN IN TO THE CLOUD", new GUIStyle(title) { normal = { textColor = exploreTextColor } });
			GUI.Label(new Rect(x, y + 32f, w, 36f), "A TorreTor cloud account publishes your worlds and opens the ones everyone shares.", muted);
			GUI.Label(new Rect(x, y + 76f, w, 20f), "USERNAME", text);
			cloudUsername = GUI.TextField(new Rect(x, y + 98f, w, 36f), cloudUsername);
			GUI.Label(new Rect(x, y + 144f, w, 20f), "PASSWORD", text);
			cloudPassword = GUI.PasswordField(new Rect(x, y + 166f, w, 36f), cloudPassword, '•');
			// Moves y past the username and password fields, so the confirm block and buttons
			// below stack after them.
			y += 216f;
			if (cloudSignUpMode)
			{
				GUI.Label(new Rect(x, y, w, 20f), "CONFIRM PASSWORD", text);
				cloudConfirm = GUI.PasswordField(new Rect(x, y + 22f, w, 36f), cloudConfirm, '•');
				GUI.Label(new Rect(x, y + 62f, w, 36f), "Username: 3-20 letters, numbers, . - @ _  •  Password: 8-30 characters with upper, lower, number, and symbol.", muted);
				// Sign-up mode adds 106 px for the confirm field and rules text, which pushes the
				// buttons and error label down.
				y += 106f;
			}
			GUI.enabled = !cloudBusy;
			if (GUI.Button(new Rect(x, y, w, 44f), new GUIContent(cloudBusy ? "PLEASE WAIT…" : cloudSignUpMode ? "CREATE CLOUD ACCOUNT" : "SIGN IN",
				cloudSignUpMode ? "Create Cloud Account — makes your TorreTor cloud account and signs you in." : "Sign In — opens your TorreTor cloud account."), selectedButton))
			{
				// The button only starts the async handler; its result arrives on later frames
				// through cloudBusy and cloudAuthError.
				if (cloudSignUpMode) DoCloudSignUp(); else DoCloudSignIn();
			}
			// This toggle is also disabled while busy, since GUI.enabled is still off. Switching
			// modes clears the last error, so a sign-in failure is not shown on the sign-up form.
			if (GUI.Button(new Rect(x, y + 52f, w, 34f), cloudSignUpMode ? "I ALREADY HAVE A CLOUD ACCOUNT" : "NEW HERE? CREATE A CLOUD ACCOUNT")) { cloudSignUpMode = !cloudSignUpMode; cloudAuthError = ""; }
			GUI.enabled = true;
			// The error is drawn after GUI.enabled is restored, so it is never greyed out, and
			// only when there is text to show.
			if (!string.IsNullOrEmpty(cloudAuthError)) GUI.Label(new Rect(x, y + 96f, w, 44f), cloudAuthError, text);
		}

		/// <summary>
		/// One page of world cards and the pager under it (explorePage). Returns the index of the
		/// world whose Open was pressed, or -1.
		/// </summary>
		private int DrawExploreCards(Rect area, int count, Func<int, (string name, string meta, string description, Texture2D picture)> describe, string empty, GUIStyle text, GUIStyle muted)
		{
			// An empty list shows only the empty text: no cards and no pager.
			if (count == 0) { GUI.Label(new Rect(area.x, area.y + 8f, area.width, 40f), empty, text); return -1; }
			// Cards are at least 300 px wide with 14 px gaps; a page holds as many rows as fit above
			// the 44 px pager, never fewer than one. The picture keeps a 16:9 shape.
			int columns = Mathf.Max(1, Mathf.FloorToInt((area.width + 14f) / 314f));
			// The card width fills the row exactly. For example, a 1064 px area gives 3 columns
			// ((1064+14)/314 = 3.43), each (1064-28)/3 ≈ 345 px wide, with a 194 px picture and a
			// 298 px card.
			float cardWidth = (area.width - (columns - 1) * 14f) / columns, pictureHeight = cardWidth * 9f / 16f, cardHeight = pictureHeight + 104f;
			// With that 298 px card, a 700 px area fits (700-30)/312 = 2 rows, so a page holds 6
			// cards.
			int perPage = columns * Mathf.Max(1, Mathf.FloorToInt((area.height - 30f) / (cardHeight + 14f)));
			// Rounds up. For example, 13 worlds at 6 per page give 3 pages, the last one holding a
			// single card.
			int pages = (count + perPage - 1) / perPage;
			// A list that shrank (a delete, a refresh) would otherwise leave the page past its end.
			explorePage = Mathf.Clamp(explorePage, 0, pages - 1);
			int opened = -1;
			// The second condition stops the last page at count instead of filling every slot.
			for (int slot = 0; slot < perPage && explorePage * perPage + slot < count; slot++)
			{
				// The index is counted from the start of the whole list. The returned value can
				// therefore index the caller's list directly, not just the page.
				int index = explorePage * perPage + slot;
				var (name, meta, description, picture) = describe(index);
				// Slots fill left to right, then top to bottom: slot 4 with 3 columns lands in
				// column 1 of row 1.
				Rect cell = new Rect(area.x + slot % columns * (cardWidth + 14f), area.y + slot / columns * (cardHeight + 14f), cardWidth, cardHeight);
				GUI.Box(cell, GUIContent.none, card);
				Rect pictureRect = new Rect(cell.x + 8f, cell.y + 8f, cell.width - 16f, pictureHeight - 8f);
				if (picture != null) GUI.DrawTexture(pictureRect, picture, ScaleMode.ScaleAndCrop);
				else GUI.Box(pictureRect, "🌍", card);
				GUI.Label(new Rect(cell.x + 12f, cell.y + pictureHeight + 6f, cell.width - 24f, 22f), name, new GUIStyle(text) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = false });
				GUI.Label(new Rect(cell.x + 12f, cell.y + pictureHeight + 28f, cell.width - 24f, 20f), meta, muted);
				// The description stops 116 px short of the right edge, so it never runs under the
				// Open button in the card's corner.
				GUI.Label(new Rect(cell.x + 12f, cell.y + pictureHeight + 50f, cell.width - 116f, 46f), description, muted);
				if (GUI.Button(new Rect(cell.xMax - 96f, cell.yMax - 46f, 84f, 36f), new GUIContent("Open", $"Open — loads {name} so you can look around and play it."))) opened = index;
			}
			float pagerY = area.yMax - 40f;
			// PREV is disabled on the first page and NEXT on the last, so explorePage cannot go
			// out of range through the pager.
			GUI.enabled = explorePage > 0;
			if (GUI.Button(new Rect(area.x, pagerY, 110f, 36f), "◀ PREV")) explorePage--;
			GUI.enabled = explorePage < pages - 1;
			if (GUI.Button(new Rect(area.x + 240f, pagerY, 110f, 36f), "NEXT ▶")) explorePage++;
			GUI.enabled = true;
			GUI.Label(new Rect(area.x + 118f, pagerY + 8f, 114f, 20f), $"PAGE {explorePage + 1} / {pages}", new GUIStyle(text) { alignment = TextAnchor.MiddleCenter });
			return opened;
		}

		/// <summary>
		/// The public library as the cloud last answered it; RefreshCloudWorlds replaces it.
		/// </summary>
		private List<CloudWorldSummary> cloudWorlds = new List<CloudWorldSummary>();
		/// <summary>
		/// The scroll position of the My Saved Worlds list, kept between frames so the list does
		/// not jump back to the top.
		/// </summary>
		private Vector2 worldsScroll;

		/// <summary>
		/// Loads the public library in the background. cloudWorldsLoaded is set even for an empty
		/// answer, so the Cloud tab does not ask again on every frame. cloudStatus is left alone:
		/// a publish writes its result there just before it calls this.
		/// </summary>
		private async void RefreshCloudWorlds()
		{
			// Setting cloudBusy disables REFRESH and PUBLISH, and keeps the Cloud tab's auto-load
			// from starting a second fetch while this one is running.
			cloudBusy = true;
			// The whole list is replaced by the service's answer, not merged with the old one.
			cloudWorlds = await CloudWorldService.BrowsePublicWorldsAsync();
			cloudBusy = false;
			cloudWorldsLoaded = true;
			// A new answer always starts at page one, since the old page may no longer hold the
			// same worlds.
			explorePage = 0;
		}

		// No file dialog is available on every build platform, so Browse says where the path goes
		// instead, as ChooseAiModelImage does.
		private void ChooseModelFile() =>
			ShowToast("No file picker on this platform: type the .obj file's full path in the box left of Browse, then press IMPORT MODEL.");

		/// <summary>
		/// Draws the fixed-width tools column. Each button calls straight into the sandbox, and the
		/// sandbox holds the selection, tool, colour and mode state shown here.
		/// </summary>
		private void DrawBuildPanel()
		{
			GUI.Box(new Rect(88, 68, 280, Screen.height - 68), GUIContent.none, GUI.skin.box);
			GUI.Label(new Rect(108, 86, 236, 30), "MODELLING TOOLS", title);
			GUI.Label(new Rect(108, 114, 236, 22), sandbox.Selected == null ? "Choose a shape to begin" : $"Editing: {sandbox.Selected.Shape}", small);
			// The 1235 px content height covers every card below; the last card, Island Pen, ends
			// at 1214.
			buildScroll = GUI.BeginScrollView(new Rect(100, 142, 256, Screen.height - 158), buildScroll, new Rect(0, 0, 236, 1235));

			GUI.Box(new Rect(0, 0, 236, 126), GUIContent.none, card);
			GUI.Label(new Rect(12, 10, 210, 20), "1  ADD A SHAPE", small);
			ShapeDragButton(new Rect(12, 38, 102, 34), "▣  Cube", BuildShape.Cube, "Cube — drag onto the world to place one. Click a placed shape to select and edit it.");
			ShapeDragButton(new Rect(122, 38, 102, 34), "●  Sphere", BuildShape.Sphere, "Sphere — drag onto the world to place one.");
			ShapeDragButton(new Rect(12, 80, 102, 34), "▥  Cylinder", BuildShape.Cylinder, "Cylinder — drag onto the world to place one.");
			ShapeDragButton(new Rect(122, 80, 102, 34), "⬭  Capsule", BuildShape.Capsule, "Capsule — drag onto the world to place one.");
			GUI.Box(new Rect(0, 138, 236, 94), GUIContent.none, card);
			GUI.Label(new Rect(12, 148, 210, 20), "2  CHOOSE A TOOL", small);
			if (GUI.Button(new Rect(12, 178, 66, 36), new GUIContent("W\nMove", "Move (W) — drag the selected object along an axis, or use the arrow keys."))) sandbox.Tool = TransformTool.Move;
			if (GUI.Button(new Rect(85, 178, 66, 36), new GUIContent("E\nTurn", "Rotate (E) — drag a colored ring to spin the selected object around an axis."))) sandbox.Tool = TransformTool.Rotate;
			if (GUI.Button(new Rect(158, 178, 66, 36), new GUIContent("R\nSize", "Scale (R) — drag an axis handle to resize the selected object."))) sandbox.Tool = TransformTool.Scale;
			GUI.Box(new Rect(0, 244, 236, 168), GUIContent.none, card);
			GUI.Label(new Rect(12, 254, 210, 20), "3  PICK A COLOR", small);
			Color[] colors = { new Color(.2f, .8f, 1), new Color(.65f, .3f, 1), new Color(1, .35f, .5f), new Color(1, .75f, .2f), new Color(.25f, .9f, .5f), Color.white };
			// Swatches sit three to a row, 72 px apart. A click only sets PaintColor, and APPLY TO
			// SELECTED paints with it. The old background colour is restored inside the loop, so
			// each swatch tints only itself.
			for (int i = 0; i < colors.Length; i++) { Color old = GUI.backgroundColor; GUI.backgroundColor = colors[i]; if (GUI.Button(new Rect(12 + i % 3 * 72, 282 + i / 3 * 42, 62, 32), new GUIContent("", "Paint Color — sets this as your active color. Use APPLY TO SELECTED to use it."))) sandbox.PaintColor = colors[i]; GUI.backgroundColor = old; }
			if (GUI.Button(new Rect(12, 370, 212, 32), new GUIContent("APPLY TO SELECTED", "Apply Color — paints the selected object with the color chosen above."))) sandbox.PaintSelected();
			GUI.Box(new Rect(0, 424, 236, 82), GUIContent.none, card);
			GUI.Label(new Rect(12, 434, 210, 20), "QUICK ACTIONS", small);
			if (GUI.Button(new Rect(12, 464, 102, 30), new GUIContent("Duplicate", "Duplicate — creates a copy of the selected object on top of it."))) sandbox.DuplicateSelected();
			if (GUI.Button(new Rect(122, 464, 102, 30), new GUIContent("Delete", "Delete (Del) — permanently removes the selected object from the world."))) sandbox.DeleteSelected();
			GUI.Box(new Rect(0, 518, 236, 116), GUIContent.none, card);
			GUI.Label(new Rect(12, 528, 210, 20), "IMPORT AN OBJ MODEL", small);
			modelPath = GUI.TextField(new Rect(12, 556, 136, 32), modelPath);
			if (GUI.Button(new Rect(NavigationWidth, 556, 68, 32), new GUIContent("Browse", "Browse — opens a file picker to choose an .obj model from your computer."))) ChooseModelFile();
			if (GUI.Button(new Rect(12, 594, 140, 30), new GUIContent("IMPORT MODEL", "Import Model — brings the .obj file at the path above into your world."))) sandbox.ImportModel(modelPath);
			// Like Explore, the model browser records previousPanel so it can return to this
			// panel.
			if (GUI.Button(new Rect(NavigationWidth, 594, 68, 30), new GUIContent("Search", "Search 3D Assets — opens the full-screen ranked asset search."))) { previousPanel = panel; panel = Panel.ModelBrowser; }
			GUI.Box(new Rect(0, 646, 236, 154), GUIContent.none, card);
			GUI.Label(new Rect(12, 656, 210, 20), "PROCEDURAL TERRAIN", small);
			if (GUI.Button(new Rect(12, 684, 102, 34), new GUIContent("☀ ZELDA GRASS", "Zelda Grass — generates a stylized grassy terrain patch."))) sandbox.CreateTerrain(TerrainPreset.ZeldaGrass);
			if (GUI.Button(new Rect(122, 684, 102, 34), new GUIContent("∿ HILLS", "Rolling Hills — generates gently sloped terrain."))) sandbox.CreateTerrain(TerrainPreset.RollingHills);
			if (GUI.Button(new Rect(12, 726, 102, 34), new GUIContent("▲ MOUNTAINS", "Mountains — generates tall, jagged terrain."))) sandbox.CreateTerrain(TerrainPreset.Mountains);
			if (GUI.Button(new Rect(122, 726, 102, 34), new GUIContent("⚄ NEW SEED", "New Seed — regenerates the terrain with a different random look."))) sandbox.RandomizeTerrainSeed();
			// This button only toggles the terrain brush; which terrain it works on comes from the
			// sandbox's selection.
			if (GUI.Button(new Rect(12, 766, 212, 28), new GUIContent("🖌 SCULPT / PAINT SELECTED", "Select generated terrain, then raise, lower, smooth, flatten, or blend grass, dirt, rock, and snow with a brush."))) sandbox.ToggleTerrainBrush();

			GUI.Box(new Rect(0, 812, 236, 276), GUIContent.none, card);
			GUI.Label(new Rect(12, 822, 210, 20), "EDIT POLY", small);
			// The label and tooltip follow EditPolyEnabled, and a click sets the opposite state.
			if (GUI.Button(new Rect(12, 850, 212, 36), new GUIContent(sandbox.EditPolyEnabled ? "✓ EXIT EDIT POLY" : "◆ ENTER EDIT POLY", sandbox.EditPolyEnabled ? "Exit Edit Poly — return to normal object editing." : "Edit Poly — enter mesh-editing mode to move individual vertices, edges, and faces."))) sandbox.SetEditPoly(!sandbox.EditPolyEnabled);
			// The mode, Subdivide and Nudge buttons can only be clicked while Edit Poly is on.
			GUI.enabled = sandbox.EditPolyEnabled;
			if (GUI.Button(new Rect(12, 896, 66, 34), new GUIContent("VERTEX", "Vertex mode — select individual mesh vertices to edit."))) sandbox.SetMeshSelectionMode(MeshSelectionMode.Vertex);
			if (GUI.Button(new Rect(85, 896, 66, 34), new GUIContent("EDGE", "Edge mode — select mesh edges to edit."))) sandbox.SetMeshSelectionMode(MeshSelectionMode.Edge);
			if (GUI.Button(new Rect(158, 896, 66, 34), new GUIContent("FACE", "Face mode — select mesh faces to edit, enabling Extrude."))) sandbox.SetMeshSelectionMode(MeshSelectionMode.Face);
			if (GUI.Button(new Rect(12, 940, 102, 34), new GUIContent("SUBDIVIDE", "Subdivide — adds more vertices and faces to the selected mesh for finer detail."))) sandbox.SubdivideSelectedMesh();
			// Extrude needs Face mode as well, so it is disabled in Vertex and Edge modes even
			// with Edit Poly on.
			GUI.enabled = sandbox.EditPolyEnabled && sandbox.MeshMode == MeshSelectionMode.Face;
			if (GUI.Button(new Rect(122, 940, 102, 34), new GUIContent("EXTRUDE", "Extrude — pulls the selected face outward to add new geometry."))) sandbox.ExtrudeSelectedFace(0.3f);
			// Goes back to the plain Edit Poly gate for the nudge buttons that follow.
			GUI.enabled = sandbox.EditPolyEnabled;
			GUI.Label(new Rect(12, 982, 210, 20), "NUDGE SELECTED", small);
			// Each nudge moves the selected element 0.1 units along one world axis.
			if (GUI.Button(new Rect(12, 1008, 46, 34), new GUIContent("←", "Nudge Left — moves the selected mesh element a small step in -X."))) sandbox.MoveSelectedMeshElement(Vector3.left * 0.1f);
			if (GUI.Button(new Rect(66, 1008, 46, 34), new GUIContent("→", "Nudge Right — moves the selected mesh element a small step in +X."))) sandbox.MoveSelectedMeshElement(Vector3.right * 0.1f);
			if (GUI.Button(new Rect(120, 1008, 46, 34), new GUIContent("↓", "Nudge Down — moves the selected mesh element a small step in -Y."))) sandbox.MoveSelectedMeshElement(Vector3.down * 0.1f);
			if (GUI.Button(new Rect(174, 1008, 50, 34), new GUIContent("↑", "Nudge Up — moves the selected mesh element a small step in +Y."))) sandbox.MoveSelectedMeshElement(Vector3.up * 0.1f);
			// Re-enables GUI before Island Pen, so that card stays usable whether or not Edit Poly
			// is on.
			GUI.enabled = true;

			GUI.Box(new Rect(0, 1052, 236, 162), GUIContent.none, card);
			GUI.Label(new Rect(12, 1062, 210, 20), "ISLAND PEN", small);
			GUI.Label(new Rect(12, 1086, 212, 36), "Draw a freeform coastline from directly overhead, then close the loop to build a solid island.", new GUIStyle(small) { fontSize = 10, wordWrap = true });
			// The toggle writes back to the sandbox on every repaint; it stores the choice for the
			// next island and does not change an island already built.
			sandbox.IslandPenIncludeGrass = GUI.Toggle(new Rect(12, 1126, 212, 22), sandbox.IslandPenIncludeGrass, new GUIContent(" Add grass on top", "With Grass — scatters walkable grass across the new island. Off leaves it bare rock/dirt."));
			if (GUI.Button(new Rect(12, 1154, 212, 36), new GUIContent(sandbox.IslandPenActive ? "✕ CANCEL DRAWING" : "✏ DRAW ISLAND", sandbox.IslandPenActive ? "Cancel — stops drawing without creating an island." : "Island Pen — switches to a top-down orthographic view where you click to trace an island's coastline; click near your start point (or press Enter) to close it and build the island.")))
			{
				// The same button starts the pen or cancels it, following IslandPenActive.
				if (sandbox.IslandPenActive) sandbox.CancelIslandPen();
				else sandbox.StartIslandPen();
			}

			// Closes the scroll view opened at the top of this method; the two calls must stay
			// paired.
			GUI.EndScrollView();
		}
	}
}
