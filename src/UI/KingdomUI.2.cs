/*
 * Draws a full-screen model browser with Unity's immediate-mode GUI: a search box with suggestion
 * chips, a category sidebar, optional world-environment buttons and a scrolling grid of catalog
 * tiles that import models into the sandbox. Three sidebar entries replace the grid with creator
 * views. One of them is a form that hands a prompt and mesh settings to the sandbox's procedural
 * generator. A coroutine posts a reference image and prompt to an HTTP endpoint, saves the
 * returned OBJ file and imports it. All selections live in fields of the partial class because
 * each draw method rebuilds its layout on every call; panel and previousPanel decide where closing
 * or importing leads.
 */
using TorreTor.World;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Builds up to six suggestion terms from the single words of every catalog entry name plus
        /// the alias keys. Duplicates are dropped case-insensitively, and only terms that contain
        /// the query are kept. Prefix matches sort before inner matches, then shorter terms come
        /// first. Example: query "pi" over "Spire", "Pine", "Pipe" gives Pine and Pipe, both prefix
        /// matches of length 4 left in source order, and then Spire.
        /// </summary>
        static List<string> ModelSearchPredictions(string query)
        {
            // Null and surrounding spaces are removed so " pine " still matches. A blank or
            // whitespace-only query becomes empty, and the seed.Length check then returns an empty
            // list.
            string seed = (query ?? "").Trim();
            return SandboxController.ModelCatalog
                .SelectMany(entry => entry.Name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Concat(ModelSearchAliases.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(term => seed.Length > 0 && term.IndexOf(seed, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(term => term.StartsWith(seed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(term => term.Length)
                .Take(6)
                .ToList();
        }

        /// <summary>
        /// Sidebar label for each category, with the enum name used for any value not listed. The
        /// draw method stores the selection as this label and later matches it back to the enum by
        /// comparing labels.
        /// </summary>
        static string CategoryLabel(ModelCategory category) => category switch
        {
            ModelCategory.Architecture => "🏛 Architecture",
            ModelCategory.Nature => "🌳 Nature",
            ModelCategory.Grass => "🌱 Grass",
            ModelCategory.Signs => "🪧 Signs",
            ModelCategory.Environment => "🌤 Environment",
            ModelCategory.Hills => "⛰ Hills",
            ModelCategory.Mountains => "🏔 Mountains",
            ModelCategory.Props => "📦 Props",
            ModelCategory.Vehicles => "🚗 Vehicles",
            ModelCategory.Effects => "💦 Effects",
            ModelCategory.Roads => "🛣 Roads & Rails",
            ModelCategory.Water => "🌊 Water",
            ModelCategory.Tools => "🛠 Tools",
            _ => category.ToString()
        };

        /// <summary>
        /// Draw order matters: closing, the three creator views and the environment-panel button
        /// each return early, so nothing after them is drawn on that call.
        /// </summary>
        void DrawModelBrowserPanel()
        {
            // Tints only the dimming backdrop, then restores GUI.color so the controls drawn
            // afterwards are not tinted.
            var priorColor = GUI.color;
            GUI.color = new Color(0.05f, 0.1f, 0.2f, 0.72f);
            GUI.Box(new Rect(0f, 68f, Screen.width, Screen.height - 68f), GUIContent.none);
            GUI.color = priorColor;
            // Width is capped at 1320 and keeps at least 60 px on each side. Example: a 1920-wide
            // screen gives 1320 with x = 300; a 1280-wide screen gives 1160 with x = 60.
            int width = Mathf.Min(1320, Screen.width - 120);
            int height = Screen.height - 112;
            float x = (Screen.width - width) / 2f;
            float y = 82f;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none);
            GUI.Label(new Rect(x + 24f, y + 18f, 360f, 30f), "SEARCH 3D ASSETS", title);
            GUI.Label(new Rect(x + 24f, y + 48f, 420f, 20f), "Search the entire model library in everyday language", small);
            modelBrowserSearch = GUI.TextField(new Rect(x + 460f, y + 20f, width - 740f, 38f), modelBrowserSearch);
            // Placeholder text drawn over the field only while the search is empty.
            GUI.Label(new Rect(x + 472f, y + 28f, 200f, 20f), string.IsNullOrEmpty(modelBrowserSearch) ? "Search models... (e.g. \"pine tree\")" : "", small);
            // Suggestions are recomputed from the current search text on every draw.
            var predictions = ModelSearchPredictions(modelBrowserSearch);
            float px = x + 460f;
            foreach (string prediction in predictions)
            {
                // Chip width is 24 px plus 7 per character, clamped to 70–150. Example: "pine"
                // gives 52, raised to 70; a 10-letter word gives 94.
                int width2 = Mathf.Clamp(24 + prediction.Length * 7, 70, 150);
                // Stops adding chips once one would reach the 110 px strip kept for the close
                // button.
                if (px + width2 > x + width - 110f) break;
                if (GUI.Button(new Rect(px, y + 62f, width2, 24f), prediction))
                    modelBrowserSearch = prediction;
                px += width2 + 6;
            }
            // Returns right after closing so this call draws nothing further.
            if (GUI.Button(new Rect(x + width - 88f, y + 18f, 58f, 42f), new GUIContent("×", "Close — returns to the previous panel.")))
            {
                CloseCurrentWindow();
                return;
            }
            // Only categories that occur in the catalog appear. They are sorted by enum name, not
            // by label.
            var allCategories = SandboxController.ModelCatalog.Select(e => e.Category).Distinct().OrderBy(c => c.ToString()).ToArray();
            // These fixed entries come first. The three special ones open creator views instead of
            // filtering the grid, and "Free" is appended last as a price filter.
            var categories = new List<string>() { "All", "3D TEXT", "CK 3D AI", "AI DESIGN" };
            categories.AddRange(allCategories.Select(CategoryLabel));
            categories.Add("Free");
            float sidebarX = x + 20f, contentX = x + 206f, contentY = y + 96f;
            int contentW = width - 226;
            GUI.Box(new Rect(sidebarX, contentY, 166f, height - 104f), GUIContent.none, card);
            GUI.Label(new Rect(sidebarX + 16f, contentY + 16f, 134f, 20f), "BROWSE", small);

            // Buttons are stacked 44 px apart. The selected label gets a gold background, and the
            // colour is restored for the next button.
            for (int i = 0; i < categories.Count; i++)
            {
                var prior = GUI.backgroundColor;
                if (modelBrowserCategory == categories[i]) GUI.backgroundColor = new Color(1f, 0.78f, 0.18f);
                if (GUI.Button(new Rect(sidebarX + 14f, contentY + 48f + i * 44, 138f, 36f), new GUIContent(categories[i], categories[i] + " — show only models in this category.")))
                    modelBrowserCategory = categories[i];
                GUI.backgroundColor = prior;
            }

            // Each creator view fills the whole content area and returns, so search filtering and
            // the tile grid are skipped.
            if (modelBrowserCategory == "CK 3D AI")
            {
                DrawAiModelCreation(contentX, contentY, contentW, height - 104f);
                return;
            }
            if (modelBrowserCategory == "AI DESIGN")
            {
                DrawAiDesign(contentX, contentY, contentW, height - 104f);
                return;
            }
            if (modelBrowserCategory == "3D TEXT")
            {
                Draw3DTextCreator(contentX, contentY, contentW, height - 104f);
                return;
            }

            IEnumerable<ModelCatalogEntry> entries = SandboxController.ModelCatalog;
            // With search text, only entries whose score is above zero remain, best score first
            // and then by name. Without search text the catalog order is kept.
            if (!string.IsNullOrWhiteSpace(modelBrowserSearch))
            {
                entries = entries
                    .Select(entry => (entry, score: ModelSearchScore(entry, modelBrowserSearch)))
                    .Where(result => result.score > 0)
                    .OrderByDescending(result => result.score)
                    .ThenBy(result => result.entry.Name)
                    .Select(result => result.entry);
            }
            // Category filters run after ranking; Where keeps the ranked order.
            if (modelBrowserCategory == "Free") entries = entries.Where(e => e.PriceCrystals == 0);
            else if (modelBrowserCategory != "All")
            {
                // Turns the stored label back into the enum by comparing labels.
                var matchedCategory = allCategories.FirstOrDefault(c => CategoryLabel(c) == modelBrowserCategory);
                entries = entries.Where(e => e.Category == matchedCategory);
            }
            // Materialised once, because the grid both counts and indexes the results.
            var ordered = entries.ToList();

            string environmentQuery = (modelBrowserSearch ?? "").Trim();
            // Environment buttons show when there is no search under "All", when the search
            // contains one of the listed words as a substring, or when the selected label contains
            // "Environment". Example: searching "night" while in Props still shows them; "seaside"
            // matches through "sea".
            bool showEnvironmentControls = (string.IsNullOrEmpty(environmentQuery) && modelBrowserCategory == "All")
                || new[] { "ocean", "water", "sea", "sky", "skydome", "cloud", "day", "night", "environment" }
                    .Any(term => environmentQuery.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                || modelBrowserCategory.IndexOf("Environment", StringComparison.OrdinalIgnoreCase) >= 0;

            float viewportY = contentY;
            float viewportHeight = height - 104f;
            if (showEnvironmentControls)
            {
                // The box is LeftPanelShift tall. The grid viewport below is moved down and
                // shortened by that height plus a 10 px gap so the two do not overlap.
                GUI.Box(new Rect(contentX, contentY, contentW, LeftPanelShift), GUIContent.none, card);
                GUI.Label(new Rect(contentX + 14f, contentY + 8f, contentW - 28f, 20f), "WORLD ENVIRONMENT", small);
                if (GUI.Button(new Rect(contentX + 14f, contentY + 34f, 178f, IslandOverlayHeight), sandbox.OceanEnabled ? "HIDE OCEAN" : "ADD OCEAN")) sandbox.ToggleOcean();
                string skyLabel = sandbox.Sky == SkyMode.Off ? "ADD DAY SKY" : sandbox.Sky == SkyMode.Day ? "SWITCH TO NIGHT" : "HIDE SKY";
                if (GUI.Button(new Rect(contentX + 202f, contentY + 34f, 178f, IslandOverlayHeight), skyLabel)) sandbox.ToggleSkyDome();
                // Records the browser as previousPanel so the environment panel can return here,
                // then stops drawing.
                if (GUI.Button(new Rect(contentX + 390f, contentY + 34f, 220f, IslandOverlayHeight), "MORE SKY & WATER STYLES"))
                {
                    previousPanel = Panel.ModelBrowser;
                    panel = Panel.Environment;
                    return;
                }
                viewportY += LeftPanelShift + 10f;
                viewportHeight -= LeftPanelShift + 10f;
            }

            // At least two columns, roughly one per 214 px. Example: a panel width of 1320 gives
            // contentW 1094; 1074 / 214 floors to 5 columns, and tileWidth = (1074 − 4 × 14) / 5 =
            // 203 after integer division.
            int columns = Mathf.Max(2, Mathf.FloorToInt((contentW - 20) / 214));
            int tileWidth = (contentW - 20 - (columns - 1) * 14) / columns;
            float tileHeight = 284f;
            // Scroll content height is the row count rounded up times the tile height. Example: 11
            // entries in 5 columns need 3 rows, which is 852 px.
            modelBrowserScroll = GUI.BeginScrollView(new Rect(contentX, viewportY, contentW, viewportHeight),
                modelBrowserScroll, new Rect(0f, 0f, contentW - 20f, Mathf.CeilToInt(ordered.Count / (float)columns) * tileHeight));
            for (int i = 0; i < ordered.Count; i++)
            {
                var entry = ordered[i];
                // Tiles fill rows left to right. Positions are relative to the scroll view's
                // origin.
                int column = i % columns, row = i / columns;
                float tileX = column * (tileWidth + 14f);
                float tileY = row * tileHeight;
                // The thumbnail can be null until the sandbox has one, so a placeholder box is
                // drawn in the square image area instead.
                var preview = sandbox.GetModelThumbnail(entry);

                GUI.Box(new Rect(tileX, tileY, tileWidth, tileHeight - 16f), GUIContent.none, card);
                var imageRect = new Rect(tileX + 10f, tileY + 10f, tileWidth - 20f, tileWidth - 20f);
                if (preview != null)
                {
                    GUI.DrawTexture(imageRect, preview, ScaleMode.ScaleToFit);
                }
                else GUI.Box(imageRect, "Loading preview...", small);

                // Text starts just below the square image, whose side is tileWidth − 20.
                float labelY = tileY + 14f + (tileWidth - 20f);
                GUI.Label(new Rect(tileX + 12f, labelY, tileWidth - 24f, 24f), entry.Name, new GUIStyle(small){fontSize = 14, fontStyle = FontStyle.Bold});
                GUI.Label(new Rect(tileX + 12f, labelY + 22f, tileWidth - 24f, 18f), entry.IsFirstParty ? "✓ by " + entry.Publisher : "by " + entry.Publisher, small);

                // Free entries show "FREE" in green; GUI.color is restored so the button stays
                // untinted.
                var priceText = entry.PriceCrystals == 0 ? "FREE" : $"◆ {entry.PriceCrystals}";
                var tileColor = GUI.color;
                if (entry.PriceCrystals == 0) GUI.color = new Color(0.4f, 0.85f, 0.5f);
                GUI.Label(new Rect(tileX + 12f, labelY + 42f, 90f, 22f), priceText, new GUIStyle(small){fontSize = 13, fontStyle = FontStyle.Bold});
                GUI.color = tileColor;

                // Road spline tool entries also import, but then switch to the City panel where
                // drawing happens. Other entries return to the panel the browser was opened from.
                var importLabel = entry.IsRoadSplineTool ? "OPEN TOOL" : "IMPORT";
                var tooltip = entry.IsRoadSplineTool ? "Open Tool — starts drawing a spline road in the viewport." : $"Import — adds {entry.Name} to your world.";
                if (GUI.Button(new Rect(tileX + tileWidth - 96f, labelY + 38f, 84f, 30f), new GUIContent(importLabel, tooltip)))
                {
                    sandbox.ImportCatalogModel(entry);
                    ShowToast(entry.IsRoadSplineTool
                        ? "Spline Road Builder is active. Click points in the scene; press Enter to finish."
                        : $"Added {entry.Name} to your world.");
                    panel = entry.IsRoadSplineTool ? Panel.City : previousPanel;
                }
            }
            // The empty-result message is drawn inside the scroll view at its top-left corner.
            if (ordered.Count == 0)
            {
                GUI.Label(new Rect(10f, 10f, contentW - 40f, 30f), "No models match — try a different search or category.", small);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Form for the procedural generator. Prompt, style, detail, polygon target, topology and
        /// UV choice are kept in fields between calls and are read by GenerateNativeCrystalAsset
        /// when the button is pressed.
        /// </summary>
        void DrawAiModelCreation(float x, float y, float width, float height)
        {
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, card);
            GUI.Label(new Rect(x + 28f, y + 24f, width - 56f, 34f), "TORRETOR 3D AI", title);
            GUI.Label(new Rect(x + 28f, y + 62f, width - 56f, IslandOverlayHeight), "Describe an object and generate a safe, editable, game-ready creation using the native TorreTor procedural intelligence system.", new GUIStyle(small){wordWrap = true, fontSize = 13});
            float formWidth = Mathf.Min(700f, width * 0.62f);
            float formX = x + 28f;
            GUI.Label(new Rect(formX, y + 122f, formWidth, 22f), "WHAT DO YOU WANT TO CREATE?", small);
            aiModelPrompt = GUI.TextArea(new Rect(formX, y + 148f, formWidth, 112f), aiModelPrompt);
            if (string.IsNullOrWhiteSpace(aiModelPrompt))
            {
                GUI.Label(new Rect(formX + 12f, y + 160f, formWidth - 24f, 72f), "Examples: crystal castle with four towers • friendly exploration robot • magical fruit tree • colorful fantasy spaceship", new GUIStyle(small){wordWrap = true});
            }
            GUI.Label(new Rect(formX, y + 278f, formWidth, 20f), "HOUSE STYLE", small);
            string[] styles = { "Crystal Fantasy", "Colorful Cartoon", "Nature Crafted", "Sci-Fi Neon" };
            for (int i = 0; i < styles.Length; i++)
            {
                var prior = GUI.backgroundColor;
                if (ck3dStyle == styles[i]) GUI.backgroundColor = new Color(0.3f, 0.78f, 1f);
                // Styles are laid out in a 2 × 2 grid: i % 2 picks the column and i / 2 the row.
                // Example: i = 3 is the right button in the second row.
                if (GUI.Button(new Rect(formX + i % 2 * (formWidth * 0.5f + 4f), y + 304f + i / 2 * 40, formWidth * 0.5f - 4f, 34f), styles[i]))
                    ck3dStyle = styles[i];
                GUI.backgroundColor = prior;
            }
            GUI.Label(new Rect(formX, y + 398f, formWidth, 22f), $"DETAIL LEVEL  {ck3dComplexity} / 3", small);
            // The slider value is rounded, so the detail level is always 1, 2 or 3.
            ck3dComplexity = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(formX, y + 426f, formWidth, 20f), ck3dComplexity, 1f, 3f));
            GUI.Label(new Rect(formX, y + 456f, 190f, 20f), "SMART RETOPOLOGY TARGET", small);
            // The polygon target is kept as raw text and is only checked when generating.
            ck3dPolygonText = GUI.TextField(new Rect(formX, y + 480f, 150f, 36f), ck3dPolygonText);
            GUI.Label(new Rect(formX + 158f, y + 489f, 90f, 20f), "polygons", small);
            float topologyX = formX + 260f;
            foreach (var topology in new[] { AiTopologyMode.Quads, AiTopologyMode.Triangles })
            {
                var prior = GUI.backgroundColor;
                if (ck3dTopology == topology) GUI.backgroundColor = new Color(0.3f, 0.78f, 1f);
                if (GUI.Button(new Rect(topologyX, y + 480f, 116f, 36f), topology == AiTopologyMode.Quads ? "QUADS" : "TRIS"))
                    ck3dTopology = topology;
                GUI.backgroundColor = prior;
                topologyX += 124f;
            }
            ck3dUnwrapUvs = GUI.Toggle(new Rect(formX, y + 528f, formWidth, 24f), ck3dUnwrapUvs, " AUTO UNWRAP TEXTURE UVs");
            // The button is disabled while a generation runs or the prompt is blank. GUI.enabled
            // is set back to true afterwards so later controls stay active.
            GUI.enabled = !aiModelGenerating && !string.IsNullOrWhiteSpace(aiModelPrompt);
            if (GUI.Button(new Rect(formX, y + 566f, formWidth, 52f), "GENERATE EDITABLE 3D CREATION"))
            {
                GenerateNativeCrystalAsset();
            }
            GUI.enabled = true;
            GUI.Label(new Rect(formX, y + 628f, formWidth, 58f), aiModelStatus, new GUIStyle(small){wordWrap = true});

            float sideX = formX + formWidth + 28f;
            float sideWidth = x + width - sideX - 28f;
            GUI.Box(new Rect(sideX, y + 122f, sideWidth, height - NavigationWidth), GUIContent.none, card);
            GUI.Label(new Rect(sideX + 18f, y + 140f, sideWidth - 36f, 24f), "PROPRIETARY PIPELINE", new GUIStyle(title){fontSize = 15});
            GUI.Label(new Rect(sideX + 18f, y + 174f, sideWidth - 36f, 180f), "1  Prompt safety scan\n2  Semantic object classification\n3  Deterministic shape planning\n4  Smart polygon retopology\n5  Quad or triangle target\n6  Automatic UV projection\n7  Editable save integration\n8  Provenance manifest", new GUIStyle(small){wordWrap = true, fontSize = 12});
            GUI.Label(new Rect(sideX + 18f, y + 344f, sideWidth - 36f, 22f), "RECENT GENERATIONS", small);
            // Shows at most the five newest jobs; new jobs are inserted at the front of the list.
            for (int i = 0; i < Mathf.Min(5, ck3dRecentJobs.Count); i++)
            {
                GUI.Label(new Rect(sideX + 18f, y + 372f + i * 32, sideWidth - 36f, 28f), ck3dRecentJobs[i], new GUIStyle(small){wordWrap = true});
            }
            GUI.Label(new Rect(sideX + 18f, y + height - 90f, sideWidth - 36f, 64f), "Optional high-detail adapter remains available through CK_AI_MODEL_ENDPOINT. The native generator works without API keys or third-party services.", new GUIStyle(small){wordWrap = true, fontSize = 10});
        }

        /// <summary>
        /// Checks the target first: text that does not parse, such as "abc" or "1,000", or a value
        /// outside 50–50000, only sets a message. A piece count of zero or less from the sandbox
        /// counts as failure and shows the sandbox's status. On success it records the job and
        /// shows a toast.
        /// </summary>
        void GenerateNativeCrystalAsset()
        {
            if (!int.TryParse(ck3dPolygonText, out int polygonTarget) || polygonTarget < 50 || polygonTarget > 50000)
            {
                aiModelStatus = "Enter a polygon target from 50 to 50,000.";
                return;
            }
            int pieces = sandbox.GenerateCrystalAiAsset(aiModelPrompt, ck3dStyle, ck3dComplexity, polygonTarget, ck3dTopology, ck3dUnwrapUvs, out string assetName);
            if (pieces <= 0)
            {
                aiModelStatus = sandbox.Status;
                return;
            }
            // N0 adds group separators according to the current culture. Example: 12000 shows as
            // "12,000" in an English culture.
            ck3dRecentJobs.Insert(0, string.Format("{0}\n{1:N0} {2} target • UV {3}", assetName, polygonTarget, ck3dTopology, ck3dUnwrapUvs ? "Yes" : "No"));
            aiModelStatus = $"Created {pieces} editable pieces with smart {ck3dTopology} retopology and {(ck3dUnwrapUvs ? "new texture UVs" : "preserved UVs")}.";
            ShowToast(assetName + ": 3D creation generated.");
        }

        void ChooseAiModelImage()
        {
            aiModelStatus = "Image picker integration is required for this build platform.";
        }

        /// <summary>
        /// Coroutine that needs an endpoint environment variable and, optionally, an API key sent
        /// as a Bearer header. It uploads the image, prompt and requested "obj" format. It then
        /// downloads the model_url from the JSON reply and imports the saved file. Each failure
        /// sets aiModelStatus and clears aiModelGenerating before stopping.
        /// </summary>
        IEnumerator GenerateAiModel()
        {
            string endpoint = Environment.GetEnvironmentVariable("CK_AI_MODEL_ENDPOINT");
            string apiKey = Environment.GetEnvironmentVariable("CK_AI_MODEL_API_KEY");
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                aiModelStatus = "No AI model provider is configured yet. Set CK_AI_MODEL_ENDPOINT to your image-to-3D service adapter.";
                yield break;
            }
            // The reference image is read below; without one the job stops here, before the flag.
            if (!File.Exists(aiModelImagePath)) { aiModelStatus = "Choose a reference image first."; yield break; }
            aiModelGenerating = true;
            aiModelStatus = "Uploading reference and starting generation…";
            // The content type is PNG only for a .png extension; every other file is sent as JPEG.
            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("image", File.ReadAllBytes(aiModelImagePath), Path.GetFileName(aiModelImagePath),
                    aiModelImagePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg"),
                new MultipartFormDataSection("prompt", aiModelPrompt ?? ""),
                new MultipartFormDataSection("format", "obj")
            };
            using (var request = UnityWebRequest.Post(endpoint, form))
            {
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + apiKey);
                }
                // Suspends the coroutine until the upload request finishes.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    aiModelStatus = "Generation failed: " + request.error;
                    aiModelGenerating = false;
                    yield break;
                }
                AiModelResponse response = null;
                // Parse exceptions are swallowed so a malformed body reaches the missing-model_url
                // message below.
                try { response = JsonUtility.FromJson<AiModelResponse>(request.downloadHandler.text); } catch (Exception) { }
                // The adapter must return JSON with a model_url field. JsonUtility fills fields by
                // name, so a different key leaves model_url empty, and a body that is not JSON
                // leaves response null.
                if (response == null || string.IsNullOrWhiteSpace(response.model_url))
                {
                    aiModelStatus = "The provider did not return a model_url. Configure the adapter to return { model_url: ... }.";
                    aiModelGenerating = false;
                    yield break;
                }
                aiModelStatus = "Downloading generated model…";
                using (var download = UnityWebRequest.Get(response.model_url))
                {
                    yield return download.SendWebRequest();
                    if (download.result != UnityWebRequest.Result.Success)
                    {
                        aiModelStatus = "Model download failed: " + download.error;
                        aiModelGenerating = false;
                        yield break;
                    }
                    // Files go to a subfolder of the persistent data path. CreateDirectory does
                    // nothing if the folder already exists. Names carry a timestamp down to the
                    // second.
                    string folder = Path.Combine(Application.persistentDataPath, "TorreTor", "AIGeneratedModels");
                    Directory.CreateDirectory(folder);
                    string modelPath = Path.Combine(folder, "AI-Model-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".obj");
                    File.WriteAllBytes(modelPath, download.downloadHandler.data);
                    sandbox.ImportModel(modelPath);
                    aiModelStatus = "Model generated and added to the level. Open 3D Model to refine it.";
                    // After import, the UI returns to the panel that opened the browser.
                    panel = previousPanel;
                }
            }
            // Reached only on success; the failure paths clear the flag themselves.
            aiModelGenerating = false;
        }
    }
}
