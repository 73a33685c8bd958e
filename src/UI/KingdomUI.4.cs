/*
 * Builds and runs the UI Toolkit form of the My Worlds panel, and falls back to the IMGUI panel if
 * it cannot be built. EnsureToolkitWorldsPanel loads the UXML once and wires its buttons. Those
 * buttons call into sandbox and set worldsListDirty. RefreshToolkitWorldsPanel then shows or hides
 * the panel and rebuilds the world cards only when that flag is set or the active panel has
 * changed. SetWorldsPanelFloating moves the same panel root between its docked container and a
 * draggable host that EnsureWorldsFloatingHost creates on first use. Two static switches map
 * UiTheme values to stylesheet resource paths and short glyphs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TorreTor.World;
using TorreTor.Social;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        // Injects the UI Toolkit Worlds panel once; on any failure the IMGUI Worlds panel stays in use.
        private void EnsureToolkitWorldsPanel()
        {
            // worldsPanelAttempted is set before the try. Because of that, a failed load or a
            // thrown exception is not retried on later calls, and the IMGUI panel stays in use.
            if (!toolkitChromeReady || worldsPanelReady || worldsPanelAttempted || toolkitRoot == null) return;
            worldsPanelAttempted = true;

            // Declared outside the try so the catch block can detach a container that was already
            // added to toolkitRoot.
            VisualElement container = null;
            try
            {
                VisualTreeAsset tree = Resources.Load<VisualTreeAsset>("UI/Toolkit/WorldsPanel");
                if (tree == null)
                {
                    Debug.LogError("UI Toolkit Worlds panel not loaded — expected Resources/UI/Toolkit/WorldsPanel.uxml. Staying on the old IMGUI Worlds panel.");
                    return;
                }

                // A full-size absolute overlay. With PickingMode.Ignore the container itself takes
                // no pointer events, so only the cloned children react to clicks.
                container = new VisualElement { name = "worlds-panel-container" };
                container.style.position = Position.Absolute;
                container.style.left = 0f;
                container.style.right = 0f;
                container.style.top = 0f;
                container.style.bottom = 0f;
                container.pickingMode = PickingMode.Ignore;
                toolkitRoot.Add(container);
                tree.CloneTree(container);

                // descLabel is queried but left out of the required check below. A UXML without it
                // still works, and its text is simply not set.
                VisualElement root = container.Q<VisualElement>("worlds-panel");
                Label titleLabel = container.Q<Label>("worlds-title");
                Label descLabel = container.Q<Label>("worlds-desc");
                Button exploreButton = container.Q<Button>("btn-explore");
                Button popOutButton = container.Q<Button>("btn-pop-out");
                TextField nameField = container.Q<TextField>("new-world-name");
                Button grassButton = container.Q<Button>("btn-start-grass");
                Button cobblestoneButton = container.Q<Button>("btn-start-cobblestone");
                Button blankButton = container.Q<Button>("btn-start-blank");
                VisualElement templateGrid = container.Q<VisualElement>("world-template-grid");
                VisualElement list = container.Q<VisualElement>("worlds-list");
                Label emptyLabel = container.Q<Label>("worlds-empty-label");

                if (root == null || titleLabel == null || exploreButton == null || popOutButton == null || nameField == null
                    || grassButton == null || cobblestoneButton == null || blankButton == null || templateGrid == null
                    || list == null || emptyLabel == null)
                {
                    // The half-built container is removed so no partial UI is left behind.
                    // worldsPanelReady stays false.
                    Debug.LogError("UI Toolkit Worlds panel loaded but key elements are missing — the UXML likely failed to parse as expected. Staying on the old IMGUI Worlds panel.");
                    toolkitRoot.Remove(container);
                    return;
                }

                // These cached references are what RefreshToolkitWorldsPanel,
                // RebuildToolkitWorldsList and SetWorldsPanelFloating rely on. They are set only
                // after every required element was found.
                worldsPanelRoot = root;
                worldsPanelContainer = container;
                worldsNameField = nameField;
                worldsListContainer = list;
                worldsEmptyLabel = emptyLabel;

                popOutButton.text = "↗";
                RegisterTooltip(popOutButton, "Pop out — detaches My Worlds into a floating window that stays open no matter which panel you're on.");
                popOutButton.clicked += () => SetWorldsPanelFloating(!worldsPanelFloating);

                titleLabel.text = "MY WORLDS";
                if (descLabel != null)
                    descLabel.text = "Create as many worlds as you like. Each world saves independently.";

                exploreButton.text = "Explore";
                exploreButton.AddToClassList("btn-pink");
                RegisterTooltip(exploreButton, "Explore — browse worlds other players have made public.");
                exploreButton.clicked += () =>
                {
                    // The current panel is stored in previousPanel before switching to Explore.
                    previousPanel = panel;
                    panel = Panel.Explore;
                };

                nameField.value = newWorldName;
                // The binding runs both ways. Typing writes newWorldName, and
                // RefreshToolkitWorldsPanel pushes the field back with SetValueWithoutNotify so
                // this callback does not fire again.
                nameField.RegisterValueChangedCallback(evt => newWorldName = evt.newValue);

                grassButton.text = "🌱 Start with Grass";
                grassButton.AddToClassList("btn-green");
                RegisterTooltip(grassButton, "New World — creates a world named above with a grass ground already laid down.");
                grassButton.clicked += () =>
                {
                    // Each handler reads newWorldName when clicked, not when wired, so the name
                    // typed last is used. worldsListDirty makes the next visible refresh rebuild
                    // the card list.
                    sandbox.NewWorld(newWorldName, true);
                    worldsListDirty = true;
                };

                cobblestoneButton.text = "🪨 Cobblestone";
                cobblestoneButton.AddToClassList("btn-gold");
                RegisterTooltip(cobblestoneButton, "New World — creates a world with a tiled cobblestone ground and matching normal map.");
                cobblestoneButton.clicked += () =>
                {
                    // Uses the GroundStyle overload instead of the bool one that the grass and
                    // blank buttons use.
                    sandbox.NewWorld(newWorldName, GroundStyle.Cobblestone);
                    worldsListDirty = true;
                };

                blankButton.text = "Start Blank";
                blankButton.AddToClassList("btn-blue");
                RegisterTooltip(blankButton, "New World — creates a world named above with a bare, ungrassed ground plane.");
                blankButton.clicked += () =>
                {
                    sandbox.NewWorld(newWorldName, false);
                    worldsListDirty = true;
                };

                // Eight template buttons fill the grid. Each is 48% of the grid width, which
                // leaves room for two per row.
                AddWorldTemplateButton(templateGrid, "🔫 FPS", WorldTemplate.FirstPersonShooter, "A first-person arena with cover, pickups, hazards, and an exit goal.");
                AddWorldTemplateButton(templateGrid, "⚔ RPG", WorldTemplate.Rpg, "A fantasy quest path with ruins, treasure, danger, and a destination.");
                AddWorldTemplateButton(templateGrid, "⬆ 2D", WorldTemplate.Platformer2D, "A side-view platform course with jumps, moving blocks, stars, and a finish.");
                AddWorldTemplateButton(templateGrid, "🕹 Arcade", WorldTemplate.Arcade, "A bright score-chasing obstacle lane made for quick play.");
                AddWorldTemplateButton(templateGrid, "🌾 Farm", WorldTemplate.Farm, "A cozy farm with a barn, crop rows, fences, and collectable produce.");
                AddWorldTemplateButton(templateGrid, "🏙 City", WorldTemplate.City, "A city block with roads, sidewalks, buildings, a park, and a playable route.");
                AddWorldTemplateButton(templateGrid, "🏎 Race", WorldTemplate.Racecar, "A looping race track with a drivable Roadster, checkpoints, barriers, and a finish.");
                AddWorldTemplateButton(templateGrid, "🥊 Fight", WorldTemplate.Fighting, "A fighting arena with two corners, pickups, danger zones, and a win objective.");

                // Set only as the last step, so any exception above leaves the panel marked not
                // ready.
                worldsPanelReady = true;
            }
            catch (System.Exception ex)
            {
                // The rollback detaches the container and clears every cached reference.
                // worldsPanelReady was never set, so RefreshToolkitWorldsPanel returns early from
                // then on.
                Debug.LogError($"UI Toolkit Worlds panel setup threw and was rolled back — staying on the old IMGUI Worlds panel: {ex}");
                if (container != null && container.parent != null)
                    container.RemoveFromHierarchy();
                worldsPanelRoot = null;
                worldsPanelContainer = null;
                worldsNameField = null;
                worldsListContainer = null;
                worldsEmptyLabel = null;
            }
        }

        /// <summary>
        /// Builds one template button and adds it to the grid. The click handler captures the
        /// template value but reads newWorldName at click time, then marks the world list dirty.
        /// </summary>
        private void AddWorldTemplateButton(VisualElement grid, string label, WorldTemplate template, string tooltip)
        {
            Button button = new Button { text = label };
            button.AddToClassList("btn");
            button.AddToClassList("btn-blue");
            button.style.width = Length.Percent(48f);
            button.style.marginRight = 4f;
            button.style.marginBottom = 5f;
            RegisterTooltip(button, tooltip);
            button.clicked += () =>
            {
                sandbox.CreateWorldTemplate(template, newWorldName);
                worldsListDirty = true;
            };
            grid.Add(button);
        }

        /// <summary>
        /// The steps run in this order: build the panel if needed, bail out unless it is ready, set
        /// visibility, sync the name field, then rebuild the list only when needed.
        /// </summary>
        private void RefreshToolkitWorldsPanel()
        {
            if (!toolkitChromeReady) return;
            EnsureToolkitWorldsPanel();
            if (!worldsPanelReady) return;

            // This branch is reached when the panel was marked ready but its root reference is
            // gone. All panel and floating state is reset so the next call builds everything again
            // from scratch.
            if (worldsPanelRoot == null)
            {
                worldsPanelReady = false;
                worldsPanelAttempted = false;
                worldsFloatingHost = null;
                worldsFloatingContent = null;
                worldsPanelFloating = false;
                return;
            }

            // A floating panel stays visible on every tab. A docked one shows only while the
            // Worlds panel is selected and the tool panel is open.
            bool visible = worldsPanelFloating || (panel == Panel.Worlds && toolPanelOpen);
            worldsPanelRoot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible)
            {
                // The cast of -1 does not match panel unless panel holds that value. So the next
                // time the panel becomes visible, the comparison below forces a rebuild.
                lastRefreshedWorldsPanelFor = (Panel)(-1);
                return;
            }

            // Pushes name changes made elsewhere into the field without raising the change
            // callback.
            if (worldsNameField.value != newWorldName)
                worldsNameField.SetValueWithoutNotify(newWorldName);

            // For example, while floating, a switch from Worlds to Explore changes panel, so the
            // list is rebuilt once even though nothing was marked dirty.
            if (worldsListDirty || lastRefreshedWorldsPanelFor != panel)
            {
                worldsListDirty = false;
                lastRefreshedWorldsPanelFor = panel;
                RebuildToolkitWorldsList();
            }
        }

        /// <summary>
        /// Creates the floating host once and does nothing while toolkitRoot is missing. The host
        /// starts hidden at left 300, top 96, and those inline values are what the drag code reads
        /// back.
        /// </summary>
        private void EnsureWorldsFloatingHost()
        {
            if (worldsFloatingHost != null || toolkitRoot == null) return;

            worldsFloatingHost = new VisualElement { name = "worlds-floating-host" };
            worldsFloatingHost.AddToClassList("floating-panel");
            worldsFloatingHost.style.display = DisplayStyle.None;
            worldsFloatingHost.style.left = 300f;
            worldsFloatingHost.style.top = 96f;

            VisualElement titleBar = new VisualElement();
            titleBar.AddToClassList("floating-titlebar");
            Label titleLabel = new Label("MY WORLDS — FLOATING");
            titleLabel.AddToClassList("floating-title-label");
            Button dockButton = new Button { text = "↘" };
            dockButton.AddToClassList("dock-toggle-btn");
            RegisterTooltip(dockButton, "Dock — returns My Worlds to the sidebar.");
            dockButton.clicked += () => SetWorldsPanelFloating(false);
            titleBar.Add(titleLabel);
            titleBar.Add(dockButton);

            worldsFloatingContent = new VisualElement();
            worldsFloatingContent.style.flexGrow = 1f;
            worldsFloatingHost.Add(titleBar);
            worldsFloatingHost.Add(worldsFloatingContent);
            toolkitRoot.Add(worldsFloatingHost);

            // A drag starts only on the primary button, and only when the press lands on the bar
            // or its label. Presses on the dock button are left alone. The offset is the pointer
            // position minus the host's current left and top.
            titleBar.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0 || (evt.target != titleBar && evt.target != titleLabel)) return;
                worldsFloatingDragging = true;
                worldsFloatingDragOffset = new Vector2(
                    evt.position.x - worldsFloatingHost.style.left.value.value,
                    evt.position.y - worldsFloatingHost.style.top.value.value);
                // Capturing the pointer keeps move and up events coming to the title bar even when
                // the pointer leaves it during a fast drag.
                titleBar.CapturePointer(evt.pointerId);
            });
            titleBar.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!worldsFloatingDragging) return;
                // Left is clamped between 160 and the screen width minus the host width minus 4.
                // Max keeps the upper bound from dropping below 160. For example, with width 1280
                // and a 480-wide host the range is 160 to 796, so a raw 950 becomes 796. Top is
                // clamped between 72 and the screen height minus 40.
                float x = Mathf.Clamp(evt.position.x - worldsFloatingDragOffset.x, 160f,
                    Mathf.Max(160f, Screen.width - worldsFloatingHost.layout.width - 4f));
                float y = Mathf.Clamp(evt.position.y - worldsFloatingDragOffset.y, 72f,
                    Mathf.Max(72f, Screen.height - 40f));
                worldsFloatingHost.style.left = x;
                worldsFloatingHost.style.top = y;
            });
            titleBar.RegisterCallback<PointerUpEvent>(evt =>
            {
                // Releasing the button ends the drag. The capture-out callback below also ends it
                // if capture is lost without a pointer-up event.
                worldsFloatingDragging = false;
                if (titleBar.HasPointerCapture(evt.pointerId))
                    titleBar.ReleasePointer(evt.pointerId);
            });
            titleBar.RegisterCallback<PointerCaptureOutEvent>(_ => worldsFloatingDragging = false);
        }

        /// <summary>
        /// Moves the one panel root between parents instead of building a second copy. It does
        /// nothing until the panel has been built successfully.
        /// </summary>
        private void SetWorldsPanelFloating(bool floating)
        {
            if (worldsPanelRoot == null || worldsPanelContainer == null) return;
            EnsureWorldsFloatingHost();
            worldsPanelFloating = floating;
            // Detaching first lets the root be added to either parent below, wherever it currently
            // sits.
            worldsPanelRoot.RemoveFromHierarchy();

            if (floating)
            {
                // Inside the host the root uses relative layout with auto offsets and width, so it
                // flows under the title bar. Its right border is turned off.
                worldsFloatingContent.Add(worldsPanelRoot);
                worldsPanelRoot.style.position = Position.Relative;
                worldsPanelRoot.style.left = StyleKeyword.Auto;
                worldsPanelRoot.style.top = StyleKeyword.Auto;
                worldsPanelRoot.style.bottom = StyleKeyword.Auto;
                worldsPanelRoot.style.width = StyleKeyword.Auto;
                worldsPanelRoot.style.borderRightWidth = 0f;
                worldsFloatingHost.style.display = DisplayStyle.Flex;
                return;
            }

            // Docked placement restores the fixed absolute layout: left 180, top 68, width 480,
            // stretching to the bottom. StyleKeyword.Null drops the inline border width so the
            // stylesheet value applies again.
            worldsPanelContainer.Add(worldsPanelRoot);
            worldsPanelRoot.style.position = Position.Absolute;
            worldsPanelRoot.style.left = 180f;
            worldsPanelRoot.style.top = 68f;
            worldsPanelRoot.style.bottom = 0f;
            worldsPanelRoot.style.width = 480f;
            worldsPanelRoot.style.borderRightWidth = StyleKeyword.Null;
            worldsFloatingHost.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Rebuilds the list from scratch. It clears every card, then creates one per world that
        /// sandbox lists for the current identity. The empty label shows only when that list has no
        /// entries.
        /// </summary>
        private void RebuildToolkitWorldsList()
        {
            worldsListContainer.Clear();
            List<WorldData> worlds = sandbox.ListWorlds(accounts.CurrentIdentity);
            bool hasWorlds = worlds.Count > 0;
            worldsEmptyLabel.style.display = hasWorlds ? DisplayStyle.None : DisplayStyle.Flex;
            worldsEmptyLabel.text = "No saved worlds yet.\nBuild something, then press Save.";

            foreach (WorldData world in worlds)
            {
                // Copied into a local so the click handlers act on the id as it was when the card
                // was built.
                string worldId = world.id;

                VisualElement worldCard = new VisualElement();
                worldCard.AddToClassList("world-card");
                Label nameLabel = new Label(world.worldName);
                nameLabel.AddToClassList("world-card-name");
                Label metaLabel = new Label($"{world.pieces.Count} objects");
                metaLabel.AddToClassList("world-card-meta");
                VisualElement buttons = new VisualElement();
                buttons.AddToClassList("world-card-buttons");

                Button openButton = new Button { text = "Open" };
                openButton.AddToClassList("btn");
                openButton.AddToClassList("btn-pink");
                openButton.style.flexGrow = 1f;
                openButton.style.marginRight = 4f;
                RegisterTooltip(openButton, "Open — loads this world so you can keep building or play in it.");
                openButton.clicked += () =>
                {
                    // Opening a world disarms any pending delete confirmation.
                    deleteArmedWorldIdToolkit = null;
                    sandbox.OpenWorld(worldId);
                };

                // Deleting takes two clicks. The first click arms this id and marks the list
                // dirty, so the rebuilt card shows a red "Confirm?". A second click on the same
                // card deletes the world. Clicking another card's delete button moves the arm to
                // that world instead.
                bool armed = deleteArmedWorldIdToolkit == worldId;
                Button deleteButton = new Button { text = armed ? "Confirm?" : "🗑 Delete" };
                deleteButton.AddToClassList("btn");
                deleteButton.AddToClassList(armed ? "btn-red" : "btn-pink");
                deleteButton.style.flexGrow = 1f;
                RegisterTooltip(deleteButton, armed
                    ? "Click again to permanently delete this world. This cannot be undone."
                    : "Delete — permanently removes this saved world.");
                deleteButton.clicked += () =>
                {
                    if (deleteArmedWorldIdToolkit == worldId)
                    {
                        sandbox.DeleteWorld(worldId, accounts.CurrentIdentity);
                        deleteArmedWorldIdToolkit = null;
                    }
                    else
                    {
                        deleteArmedWorldIdToolkit = worldId;
                    }
                    // Set in both branches, because either the armed state or the world list
                    // itself has changed.
                    worldsListDirty = true;
                };

                buttons.Add(openButton);
                buttons.Add(deleteButton);
                worldCard.Add(nameLabel);
                worldCard.Add(metaLabel);
                worldCard.Add(buttons);
                worldsListContainer.Add(worldCard);
            }
        }

        /// <summary>
        /// Maps a theme to its stylesheet path under Resources. Any value not listed falls back to
        /// the Candy path.
        /// </summary>
        static string ThemeResourcePath(UiTheme theme) => theme switch
        {
            UiTheme.Light     => "UI/Toolkit/Theme-Light",
            UiTheme.Dark      => "UI/Toolkit/Theme-Dark",
            UiTheme.Wii       => "UI/Toolkit/Theme-Wii",
            UiTheme.Pro       => "UI/Toolkit/Theme-Pro",
            UiTheme.Windows11 => "UI/Toolkit/Theme-Windows11",
            UiTheme.Windows95 => "UI/Toolkit/Theme-Windows95",
            _                 => "UI/Toolkit/Theme-Candy",
        };

        /// <summary>
        /// Short text for a theme, with the same fallback to "C" for unlisted values.
        /// </summary>
        static string ThemeGlyph(UiTheme theme) => theme switch
        {
            UiTheme.Light     => "L",
            UiTheme.Dark      => "D",
            UiTheme.Wii       => "W",
            UiTheme.Pro       => "P",
            UiTheme.Windows11 => "11",
            UiTheme.Windows95 => "95",
            _                 => "C",
        };
    }
}
