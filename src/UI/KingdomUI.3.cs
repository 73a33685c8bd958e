/*
 * Draws two IMGUI creator cards, AI image design and 3D text, and builds the UI Toolkit Help and
 * Learning overlays. The AI card only collects a prompt, style and aspect ratio and starts
 * GenerateAiDesign. That coroutine posts them to the endpoint named by an environment variable,
 * reads back an image_url, downloads and decodes the image, and saves it as a PNG; the aiDesign*
 * fields carry its progress, status and result back to the card on later GUI passes. The 3D text
 * card hands its text, size and depth to sandbox. EnsureToolkitInfoPanels makes one attempt to
 * clone InfoPanel.uxml twice through BuildInfoPanel and fill both lists, undoing its additions on
 * failure, and RefreshToolkitInfoPanels shows whichever overlay matches the open panel.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using TMPro;
using UnityEngine.Networking;
using TorreTor.World;
using Unity.Services.Authentication;
using Unity.Services.Relay;
using Unity.Networking.Transport.Relay;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Immediate-mode layout, redrawn on every GUI pass: a square preview on the left and a
        /// controls column to its right; each control reads its field and writes the edited value
        /// straight back.
        /// </summary>
        void DrawAiDesign(float x, float y, float width, float height)
        {
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, card);
            GUI.Label(new Rect(x + 28, y + 24, width - 56, 34), "AI DESIGN STUDIO", title);
            GUI.Label(new Rect(x + 28, y + 62, width - 56, 42), "Describe artwork, textures, concept sheets, posters, skies, or visual ideas and generate an image.", new GUIStyle(small) { wordWrap = true, fontSize = 13 });
            // The preview side is capped at 430 and otherwise shrinks with the card, e.g. height
            // 500 gives 500 - 155 = 345.
            float pw = Mathf.Min(430, height - 155);
            Rect preview = new Rect(x + 28, y + 112, pw, pw);
            GUI.Box(preview, GUIContent.none, card);
            // The image is inset 8 px on each side, and ScaleToFit keeps its aspect, so a 16:9
            // result sits letterboxed in the square.
            if (aiDesignPreview != null) GUI.DrawTexture(new Rect(preview.x + 8, preview.y + 8, preview.width - 16, preview.height - 16), aiDesignPreview, ScaleMode.ScaleToFit);
            else GUI.Label(new Rect(preview.x + 30, preview.center.y - 30, preview.width - 60, 60), "YOUR GENERATED IMAGE\nWILL APPEAR HERE", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 15 });

            // Controls start 34 px right of the preview and stop 30 px short of the card edge,
            // e.g. x 0, width 1000, pw 430 gives controlsX 492 and controlsW 478.
            float controlsX = preview.xMax + 34, controlsW = x + width - controlsX - 30;
            GUI.Label(new Rect(controlsX, y + 118, controlsW, 22), "WHAT SHOULD THE AI CREATE?", small);
            aiDesignPrompt = GUI.TextArea(new Rect(controlsX, y + 146, controlsW, 122), aiDesignPrompt);
            // Placeholder hint drawn over the text area only while the prompt is blank; it is a
            // plain label and takes no input.
            if (string.IsNullOrWhiteSpace(aiDesignPrompt)) GUI.Label(new Rect(controlsX + 12, y + 158, controlsW - 24, 70), "Example: Enchanted crystal castle above the clouds, sunrise, colorful fantasy concept art", new GUIStyle(small) { wordWrap = true });

            GUI.Label(new Rect(controlsX, y + 286, 80, 20), "STYLE", small);
            string[] styles = { "Concept Art", "Game Texture", "Model Sheet", "Illustration" };
            // Two-column grid: i % 2 picks the column and i / 2 the row, so "Illustration" (i 3)
            // lands in the right column at y + 346; the chosen style is tinted and the old
            // background colour is restored so later controls are not tinted.
            for (int i = 0; i < styles.Length; i++) { Color old = GUI.backgroundColor; if (aiDesignStyle == styles[i]) GUI.backgroundColor = new Color(.35f, .78f, 1); if (GUI.Button(new Rect(controlsX + (i % 2) * (controlsW * .5f + 3), y + 310 + (i / 2) * 36, controlsW * .5f - 3, 30), styles[i])) aiDesignStyle = styles[i]; GUI.backgroundColor = old; }

            GUI.Label(new Rect(controlsX, y + 388, 100, 20), "ASPECT RATIO", small);
            string[] ratios = { "1:1", "16:9", "9:16" };
            // Three equal columns, each 5 px narrower than its slot to leave a gap; the stored
            // value is the label text itself, e.g. "16:9".
            for (int i = 0; i < ratios.Length; i++) { Color old = GUI.backgroundColor; if (aiDesignAspect == ratios[i]) GUI.backgroundColor = new Color(.35f, .78f, 1); if (GUI.Button(new Rect(controlsX + i * (controlsW / 3), y + 412, controlsW / 3 - 5, 30), ratios[i])) aiDesignAspect = ratios[i]; GUI.backgroundColor = old; }

            // Disabling the button while a request runs keeps a second coroutine from starting;
            // GUI.enabled is reset right after so the controls drawn later stay usable.
            GUI.enabled = !aiDesignGenerating && !string.IsNullOrWhiteSpace(aiDesignPrompt);
            if (GUI.Button(new Rect(controlsX, y + 458, controlsW, 46), aiDesignGenerating ? "GENERATING…" : "GENERATE IMAGE")) StartCoroutine(GenerateAiDesign());
            GUI.enabled = true;
            // Apply and folder buttons appear only once a decoded preview exists and a save path
            // has been set.
            if (aiDesignPreview != null && !string.IsNullOrWhiteSpace(aiDesignSavedPath))
            {
                // The toast is shown only when ApplyTextureFile reports success.
                if (GUI.Button(new Rect(controlsX, y + 514, controlsW * .5f - 5, 36), "APPLY AS TEXTURE")) { if (sandbox.ApplyTextureFile(aiDesignSavedPath)) ShowToast("AI design applied to the selected object."); }
                // Writes the saved file's directory into the status line below.
                if (GUI.Button(new Rect(controlsX + controlsW * .5f + 5, y + 514, controlsW * .5f - 5, 36), "OPEN FOLDER")) aiDesignStatus = "Saved to: " + Path.GetDirectoryName(aiDesignSavedPath);
            }
            GUI.Label(new Rect(controlsX, y + 560, controlsW, 62), aiDesignStatus, new GUIStyle(small) { wordWrap = true });
            // Footnote naming the two environment variables GenerateAiDesign reads.
            GUI.Label(new Rect(controlsX, y + height - 48, controlsW, 36), "Provider: CK_AI_IMAGE_ENDPOINT and CK_AI_IMAGE_API_KEY", new GUIStyle(small) { wordWrap = true, fontSize = 10 });
        }

        /// <summary>
        /// Coroutine that runs across frames: post the form, parse the reply, fetch the image,
        /// decode, then save. Each failure branch after the flag is raised writes a status message
        /// and clears aiDesignGenerating so the button enables again.
        /// </summary>
        IEnumerator GenerateAiDesign()
        {
            // Read on every run rather than cached.
            string endpoint = Environment.GetEnvironmentVariable("CK_AI_IMAGE_ENDPOINT");
            string key = Environment.GetEnvironmentVariable("CK_AI_IMAGE_API_KEY");
            // Without an endpoint it stops before raising the generating flag, so the button stays
            // enabled.
            if (string.IsNullOrWhiteSpace(endpoint)) { aiDesignStatus = "No AI image provider is configured. Set CK_AI_IMAGE_ENDPOINT to your text-to-image service adapter."; yield break; }
            aiDesignGenerating = true; aiDesignStatus = "Creating your image…";
            // Multipart fields prompt, style and aspect_ratio carry the exact strings shown on the
            // buttons.
            var form = new List<IMultipartFormSection> { new MultipartFormDataSection("prompt", aiDesignPrompt), new MultipartFormDataSection("style", aiDesignStyle), new MultipartFormDataSection("aspect_ratio", aiDesignAspect) };
            using UnityWebRequest request = UnityWebRequest.Post(endpoint, form);
            // The key is optional; the Bearer header is only added when one is set.
            if (!string.IsNullOrWhiteSpace(key)) request.SetRequestHeader("Authorization", "Bearer " + key);
            // Yields until the request completes; meanwhile the card keeps drawing with the
            // GENERATING label.
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success) { aiDesignStatus = "Image generation failed: " + request.error; aiDesignGenerating = false; yield break; }
            // JsonUtility fills fields by exact name, so the response must carry a top-level
            // "image_url" string. If that field is absent, image_url stays empty and the check
            // below catches it; a body that is not JSON at all leaves result null for it.
            AiImageResponse result = null;
            // Parse exceptions are swallowed on purpose; a null result falls through to the check
            // on the next line.
            try { result = JsonUtility.FromJson<AiImageResponse>(request.downloadHandler.text); } catch (Exception) { }
            // A missing, empty or unparsable reply all end with the same status message.
            if (result == null || string.IsNullOrWhiteSpace(result.image_url)) { aiDesignStatus = "The provider adapter must return { image_url: ... }."; aiDesignGenerating = false; yield break; }
            using UnityWebRequest image = UnityWebRequest.Get(result.image_url);
            yield return image.SendWebRequest();
            if (image.result != UnityWebRequest.Result.Success) { aiDesignStatus = "Image download failed: " + image.error; aiDesignGenerating = false; yield break; }
            // The previous texture is destroyed before being replaced, since a Texture2D is a
            // native engine object that is not freed just by dropping the reference.
            if (aiDesignPreview != null) Destroy(aiDesignPreview);
            // The 2×2 size is only a starting size. LoadImage resizes the texture to the
            // downloaded PNG or JPG's real dimensions; bytes it cannot decode are neither saved
            // nor offered.
            aiDesignPreview = new Texture2D(2, 2);
            // On a decode failure the texture is destroyed and nulled, so the card falls back to
            // its placeholder text and hides the apply buttons.
            if (!aiDesignPreview.LoadImage(image.downloadHandler.data)) { Destroy(aiDesignPreview); aiDesignPreview = null; aiDesignStatus = "The provider's image is not a PNG or JPG."; aiDesignGenerating = false; yield break; }
            // Files go under persistentDataPath/TorreTor/AIDesigns; CreateDirectory does nothing
            // if the folder already exists.
            string folder = Path.Combine(Application.persistentDataPath, "TorreTor", "AIDesigns");
            Directory.CreateDirectory(folder);
            // The name carries a timestamp to the second; a second image saved in the same second
            // gets the same name and WriteAllBytes overwrites it.
            aiDesignSavedPath = Path.Combine(folder, "AI-Design-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            // The image is re-encoded to PNG whatever format was downloaded, so a JPG source still
            // matches the .png extension.
            File.WriteAllBytes(aiDesignSavedPath, aiDesignPreview.EncodeToPNG());
            aiDesignStatus = "Image created and saved. Apply it as a texture or keep designing.";
            aiDesignGenerating = false;
        }

        /// <summary>
        /// Draws the 3D text card, and when confirmed adds the text to the level and returns to the
        /// previous panel.
        /// </summary>
        void Draw3DTextCreator(float x, float y, float width, float height)
        {
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, card);
            GUI.Label(new Rect(x + 30, y + 26, width - 60, 34), "3D TEXT", title);
            GUI.Label(new Rect(x + 30, y + 66, width - 60, 44), "Create signs, titles, labels, storefront lettering, monuments, and decorative words as editable level objects.", new GUIStyle(small) { wordWrap = true, fontSize = 13 });
            // Inputs and sliders share one width, capped at 680 px.
            float inputWidth = Mathf.Min(680, width - 60);
            GUI.Label(new Rect(x + 30, y + 128, inputWidth, 22), "TEXT", small);
            text3DValue = GUI.TextField(new Rect(x + 30, y + 156, inputWidth, 48), text3DValue, new GUIStyle(GUI.skin.textField) { fontSize = 20, alignment = TextAnchor.MiddleLeft });
            GUI.Label(new Rect(x + 30, y + 228, 180, 22), $"LETTER SIZE  {text3DSize:0.0}", small);
            // Letter size is clamped by the slider to 1–14 and depth to 0.05–0.6; the labels above
            // show them to one and two decimals.
            text3DSize = GUI.HorizontalSlider(new Rect(x + 30, y + 258, inputWidth, 22), text3DSize, 1, 14);
            GUI.Label(new Rect(x + 30, y + 294, 180, 22), $"DEPTH  {text3DDepth:0.00}", small);
            text3DDepth = GUI.HorizontalSlider(new Rect(x + 30, y + 324, inputWidth, 22), text3DDepth, .05f, .6f);
            GUI.Label(new Rect(x + 30, y + 366, inputWidth, 22), "COLOR", small);
            Color[] colors = { new Color(.2f, .8f, 1), new Color(1, .35f, .5f), new Color(1, .75f, .2f), new Color(.25f, .9f, .5f), Color.white, new Color(.12f, .12f, .16f) };
            // Swatches write sandbox.PaintColor directly, because Add3DText takes no colour
            // argument; picking one also changes the shared paint colour.
            for (int i = 0; i < colors.Length; i++) { Color old = GUI.backgroundColor; GUI.backgroundColor = colors[i]; if (GUI.Button(new Rect(x + 30 + i * 58, y + 394, 48, 38), "")) sandbox.PaintColor = colors[i]; GUI.backgroundColor = old; }
            // The add button is disabled for blank or whitespace-only text.
            GUI.enabled = !string.IsNullOrWhiteSpace(text3DValue);
            // After adding, the card closes by restoring previousPanel.
            if (GUI.Button(new Rect(x + 30, y + 464, inputWidth, 52), "ADD 3D TEXT TO LEVEL")) { sandbox.Add3DText(text3DValue, text3DSize, text3DDepth); ShowToast("3D text added to the level."); panel = previousPanel; }
            GUI.enabled = true;
            GUI.Label(new Rect(x + 30, y + 538, inputWidth, 70), "After insertion, use Move, Rotate, and Scale like any other object. The wording, depth, color, and transform are preserved when the world is saved.", new GUIStyle(small) { wordWrap = true });
        }

        // ────────────────────────────────────────────────────────────
        // UI Toolkit info panels — Help and Learning Center
        // ────────────────────────────────────────────────────────────

        // Loads Resources/UI/Toolkit/InfoPanel.uxml once the toolkit
        // chrome is ready and builds the Help and Learning panels into
        // toolkitRoot. Only one attempt is made.
        void EnsureToolkitInfoPanels()
        {
            // Bails out until the toolkit chrome and toolkitRoot exist; once ready or already
            // tried it also returns, so per-refresh calls cost only this check.
            if (!toolkitChromeReady || infoPanelsReady || infoPanelsAttempted || toolkitRoot == null) return;
            // Set before any loading, so every later return, including the failure paths, counts
            // as the single attempt and nothing is retried.
            infoPanelsAttempted = true;
            // Containers added to toolkitRoot during this call, so they can
            // be detached again if the build fails.
            VisualElement builtHelpContainer = null, builtLearningContainer = null;
            try
            {
                // Resources paths omit the extension and are relative to a Resources folder.
                VisualTreeAsset infoPanel = Resources.Load<VisualTreeAsset>("UI/Toolkit/InfoPanel");
                if (infoPanel == null)
                {
                    Debug.LogError("UI Toolkit info panel not loaded — expected Resources/UI/Toolkit/InfoPanel.uxml. Staying on the old IMGUI Help/Learning panels.");
                    // Returning here leaves infoPanelsReady false, so RefreshToolkitInfoPanels
                    // keeps the IMGUI panels in charge.
                    return;
                }

                VisualElement helpList;
                helpPanelRoot = BuildInfoPanel(infoPanel, out builtHelpContainer, "HOW TO PLAY — SIMPLE GUIDE",
                    "You do not need to know coding or 3D software. Start small and experiment!", out helpList);
                VisualElement learningList;
                learningPanelRoot = BuildInfoPanel(infoPanel, out builtLearningContainer, "LEARNING CENTER",
                    "Short, practical tips — not rules. Break any of these on purpose once you know why.", out learningList);
                // BuildInfoPanel adds its container to toolkitRoot before checking elements, so a
                // null result still leaves containers that must be detached here.
                if (helpPanelRoot == null || learningPanelRoot == null)
                {
                    Debug.LogError("UI Toolkit info panel loaded but key elements are missing — the UXML likely failed to parse as expected. Staying on the old IMGUI Help/Learning panels.");
                    builtHelpContainer?.RemoveFromHierarchy();
                    builtLearningContainer?.RemoveFromHierarchy();
                    helpPanelRoot = null; learningPanelRoot = null;
                    return;
                }

                // Cards appear in the order added, which is why the headings carry their own step
                // numbers.
                AddInfoCard(helpList, "1. START A WORLD", "Open WORLDS. Type a name and press Create. Every world is separate, so you can make a town, game, hangout, or experiment without changing your other worlds.");
                AddInfoCard(helpList, "2. LOOK AROUND", "Hold Alt and the middle mouse button to turn the camera. Hold only the middle mouse button to slide the view. Roll the mouse wheel to zoom in or out.");
                AddInfoCard(helpList, "3. ADD AND EDIT SHAPES", "Open BUILD and add a cube, ball, cylinder, or capsule. Click an item to select it. Press W to move, E to turn, or R to resize. Drag the mouse to make the change. Hold Ctrl to snap neatly to the grid.");
                AddInfoCard(helpList, "4. RIGHT-CLICK MENU", "Right-click any object for quick editing. You can make its X, Y, or Z side bigger or smaller, duplicate it, reset it, delete it, or open its color controls.");
                AddInfoCard(helpList, "5. COLORS AND TEXTURES", "Select an item to open Color Studio. Move the red, green, and blue sliders to make any color. You can also add brick, grass, stone, wood, checker, or road patterns.");
                AddInfoCard(helpList, "6. BUILD A CITY", "Open CITY for ready-made roads, houses, towers, shops, trees, parks, water, and lamps. These are still made from simple parts, so you can change every piece. Expand Ground gives you more building space. Add Skydome + Sun creates a bright outdoor sky.");
                AddInfoCard(helpList, "7. SMOKE, FIRE, AND WATER", "Add Smoke above a chimney or Fire inside a fireplace. They move automatically. Water has bright cartoon wave lines. Select these pieces if you want to move or recolor them.");
                AddInfoCard(helpList, "8. MAKE A SIMPLE GAME", "Open GAME and drag a Player Spawn, Collectible, Hazard, Goal, or Moving Platform onto the world. Add at least one spawn and goal, then press Playtest Game. Use W, A, S, and D to walk.");
                AddInfoCard(helpList, "9. FRIENDS AND CHAT", "Open SOCIAL. Find Friends searches for players. Direct Messages lets you talk privately. Community is the public group chat. You can invite an online friend into the world you are currently building.");
                AddInfoCard(helpList, "10. WHO CAN SEE YOUR WORLD", "In SOCIAL > COMMUNITY choose Private, Friends, or Public. Private is invite-only. Friends lets your friends find it. Public lets everyone discover it. Press Save after changing this setting.");
                AddInfoCard(helpList, "11. STORE AND CRYSTALS", "The STORE shows creations in a tidy grid with the item name, maker, price, and number of pieces. Crystals are the game currency. Buying Crystals and cashing out are prototypes right now and do not charge or pay real money.");
                AddInfoCard(helpList, "12. SAVE YOUR WORK", "Press SAVE often. Return to WORLDS to open another saved world. If a key does nothing, click once inside the Game window so Unity knows you want to control the game.");

                // Section labels are plain list children placed between cards to split the list
                // into groups.
                AddInfoSectionLabel(learningList, "🧱  GOOD 3D PRACTICES");
                AddInfoCard(learningList, "KEEP SHAPES SIMPLE", "Build with cubes, cylinders, and capsules combined rather than one lumpy custom mesh. Simple parts are easier to recolor, resize, and reuse later.");
                AddInfoCard(learningList, "MATCH YOUR SCALE", "Compare new pieces to your avatar or a nearby door before placing dozens of copies. A tree twice the right size reads as 'wrong' even if nothing else is.");
                AddInfoCard(learningList, "PICK THE RIGHT COLLIDER", "Use BOX for simple shapes — it is cheap and usually close enough. Save MESH for objects the player needs to touch precisely, like a ramp or archway.");
                AddInfoCard(learningList, "SET YOUR PIVOT", "Use PIVOT BOTTOM on anything that stands on the ground, like trees or props. It makes placing and stacking objects predictable instead of fighting gravity.");
                AddInfoCard(learningList, "AVOID Z-FIGHTING", "Two identically sized flat faces sitting exactly on top of each other flicker in the render. Nudge one slightly, or use a slightly larger/smaller size instead.");
                AddInfoCard(learningList, "REUSE, DON'T DUPLICATE BLINDLY", "Fifty unique hand-edited rocks cost more to load than fifty copies of two or three good rock shapes. Vary color and rotation instead of geometry.");
                AddInfoCard(learningList, "LIGHT IT ON PURPOSE", "Pure white or pure black materials look flat under any lighting. Nudge colors just off the extremes so shading and highlights have something to work with.");

                AddInfoSectionLabel(learningList, "🗺  GOOD LEVEL-MAKING PRACTICES");
                AddInfoCard(learningList, "START SMALL, THEN EXPAND", "Block out one small area you can walk end-to-end in under a minute before using Expand Ground. A great small space beats a huge empty one.");
                AddInfoCard(learningList, "GIVE PLAYERS A LANDMARK", "A tall tower, bright color, or unique shape visible from far away helps players orient themselves. Featureless flat ground is the easiest thing to get lost in.");
                AddInfoCard(learningList, "BREAK UP FLAT GROUND", "Hills, sunken paths, and raised platforms make a world feel real and give the camera something interesting to frame. Totally flat terrain reads as unfinished.");
                AddInfoCard(learningList, "SPAWN SOMEWHERE SAFE", "Place Player Spawn away from hazards, water edges, and steep drops. The first five seconds of Playtest shape whether someone wants to keep exploring.");
                AddInfoCard(learningList, "KEEP THE MAIN PATH CLEAR", "If there's an obvious route to a Goal or landmark, don't block it with decoration. Put detail beside the path, not in it.");
                AddInfoCard(learningList, "PLAYTEST YOUR OWN WORLD OFTEN", "Press Playtest Game every time you add something significant. Things that look right from the build camera often feel very different at eye level.");
                AddInfoCard(learningList, "SAVE BEFORE YOU EXPERIMENT", "Press Save before a big change you might not like. It's much easier to try something bold when undoing it is one click away.");

                // Only marked ready after both panels were built and filled.
                infoPanelsReady = true;
            }
            catch (Exception ex)
            {
                // Detach anything already added and clear the stored panel
                // roots so nothing half-built stays on screen.
                Debug.LogError($"UI Toolkit info panel setup threw and was rolled back — staying on the old IMGUI Help/Learning panels: {ex}");
                // Null-conditional because the exception may come before either container was
                // created.
                builtHelpContainer?.RemoveFromHierarchy();
                builtLearningContainer?.RemoveFromHierarchy();
                helpPanelRoot = null; learningPanelRoot = null;
            }
        }

        // Clones InfoPanel.uxml into a new full-size container added to
        // toolkitRoot, sets its title and subtitle and hands back the
        // #info-list element. Returns null if any required element is
        // missing.
        VisualElement BuildInfoPanel(VisualTreeAsset tree, out VisualElement container,
                                              string titleText, string subtitleText,
                                              out VisualElement list)
        {
            // Assigned first so the out parameter is set on the early-return path too.
            list = null;
            container = new VisualElement();
            // Absolute with all four edges at 0 stretches the container over the whole root.
            container.style.position = Position.Absolute;
            container.style.left = 0; container.style.right = 0; container.style.top = 0; container.style.bottom = 0;
            // Ignore on the container lets clicks through its empty area; the cloned panel
            // elements keep their own picking mode.
            container.pickingMode = PickingMode.Ignore;
            // Added before cloning so the caller can detach it even when the element lookup fails.
            toolkitRoot.Add(container);

            tree.CloneTree(container);
            // Q looks the elements up by name and returns the first match in the cloned tree.
            var panelEl = container.Q<VisualElement>("info-panel");
            var titleLabel = container.Q<Label>("info-title");
            var subtitleLabel = container.Q<Label>("info-subtitle");
            var infoList = container.Q<VisualElement>("info-list");
            if (panelEl == null || titleLabel == null || subtitleLabel == null || infoList == null)
            {
                return null;
            }

            titleLabel.text = titleText;
            subtitleLabel.text = subtitleText;
            list = infoList;
            // Returns the inner info-panel element, not the container; the display toggling in
            // RefreshToolkitInfoPanels acts on this element.
            return panelEl;
        }

        // Section divider within the info list.
        static void AddInfoSectionLabel(VisualElement list, string text)
        {
            // The class name is the hook for the stylesheet used by the UXML.
            var sectionLabel = new Label(text);
            sectionLabel.AddToClassList("info-section-label");
            list.Add(sectionLabel);
        }

        static void AddInfoCard(VisualElement list, string heading, string body)
        {
            // This local card is the new VisualElement; inside this static method it hides the
            // instance card GUIStyle used by the IMGUI draw methods.
            var card = new VisualElement();
            card.AddToClassList("info-card");
            var headingLabel = new Label(heading);
            headingLabel.AddToClassList("info-card-heading");
            var bodyLabel = new Label(body);
            bodyLabel.AddToClassList("info-card-body");
            card.Add(headingLabel);
            card.Add(bodyLabel);
            list.Add(card);
        }

        /// <summary>
        /// Lazily builds the overlays on the first refresh after the chrome is ready, then shows or
        /// hides each to match the current panel.
        /// </summary>
        void RefreshToolkitInfoPanels()
        {
            if (!toolkitChromeReady) return;
            EnsureToolkitInfoPanels();
            if (!infoPanelsReady) return;   // overlay never built — old IMGUI Help/Learning panels still work, nothing hidden/replaced
            // An overlay shows only when its panel is selected and the right panel is open; with
            // rightPanelOpen false both are hidden even on Panel.Help.
            bool hp = panel == Panel.Help && rightPanelOpen;
            bool lp = panel == Panel.Learning && rightPanelOpen;
            // Null checks keep the toggling harmless if a root was cleared.
            if (helpPanelRoot != null) helpPanelRoot.style.display = hp ? DisplayStyle.Flex : DisplayStyle.None;
            if (learningPanelRoot != null) learningPanelRoot.style.display = lp ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
