/*
 * Nested types of the KingdomUI partial class: enums for the theme, panels, social tabs and
 * avatar-creator categories and color slots, a set of IMGUI colors, and small shapes that
 * JsonUtility reads and writes for AI image and model replies and for the screenshot gallery
 * index. They hold data only; the palette's constructor is the only method.
 */
using System;
using System.Collections.Generic;
using TorreTor.Economy;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        public enum UiTheme { Candy, Light, Dark, Wii, Pro, Windows11, Windows95 }
        /// <summary>
        /// Immutable: the constructor sets each field once, and its parameters match the fields one
        /// to one and in order. A new color therefore needs a field, a parameter and an assignment.
        /// </summary>
        private readonly struct ImguiPalette
        {
            public readonly Color PanelTop, PanelBottom, PanelText, CardTop, CardBottom, CardRim, CardText;
            public readonly Color BtnTop, BtnBottom, BtnHoverTop, BtnHoverBottom, BtnActiveTop, BtnActiveBottom, BtnInk, BtnHoverText, AccentTop, AccentBottom;
            public readonly Color TitleText, CaptionText;
            /// <summary>
            /// The only member that is not a color.
            /// </summary>
            public readonly int PanelRadius;

            public ImguiPalette(
                Color panelTop,
                Color panelBottom,
                Color panelText,
                Color cardTop,
                Color cardBottom,
                Color cardRim,
                Color cardText,
                Color btnTop,
                Color btnBottom,
                Color btnHoverTop,
                Color btnHoverBottom,
                Color btnActiveTop,
                Color btnActiveBottom,
                Color btnInk,
                Color btnHoverText,
                Color accentTop,
                Color accentBottom,
                Color titleText,
                Color captionText,
                int panelRadius)
            {
                PanelTop = panelTop;
                PanelBottom = panelBottom;
                PanelText = panelText;
                CardTop = cardTop;
                CardBottom = cardBottom;
                CardRim = cardRim;
                CardText = cardText;
                BtnTop = btnTop;
                BtnBottom = btnBottom;
                BtnHoverTop = btnHoverTop;
                BtnHoverBottom = btnHoverBottom;
                BtnActiveTop = btnActiveTop;
                BtnActiveBottom = btnActiveBottom;
                BtnInk = btnInk;
                BtnHoverText = btnHoverText;
                AccentTop = accentTop;
                AccentBottom = accentBottom;
                TitleText = titleText;
                CaptionText = captionText;
                PanelRadius = panelRadius;
            }
        }
        private enum AvatarCreatorCategory { Body, Face, Hair, FacialHair, Clothing, Accessories, Colors }
        private enum AvatarColorSlot { Skin, Eye, Eyebrow, Hair, FacialHair, Glasses, Hat, Outfit, OutfitTrim, Shoes, Earrings, Necklace }

        [System.Serializable]
        private sealed class AiImageResponse
        {
            /// <summary>
            /// JsonUtility maps JSON keys to fields by name, so these names must match the reply's
            /// keys exactly.
            /// </summary>
            public string image_url = "";
            public string error = "";
        }
        /// <summary>
        /// Reply of the image-to-3D adapter: the address of the generated OBJ, under the same
        /// key as the JSON.
        /// </summary>
        [System.Serializable]
        private sealed class AiModelResponse { public string model_url = ""; }
        /// <summary>
        /// gallery.json: the photo index, newest first. Public fields only, so JsonUtility can
        /// round-trip it.
        /// </summary>
        [System.Serializable]
        private sealed class GalleryStore { public List<GalleryPhoto> photos = new List<GalleryPhoto>(); }
        /// <summary>
        /// One screenshot. The PNG and its thumbnail are named by file, relative to the gallery
        /// folders; createdAt is a UTC round-trip ("O") string.
        /// </summary>
        [System.Serializable]
        private sealed class GalleryPhoto
        {
            /// <summary>
            /// fileName and thumbnailFileName are bare names, not paths.
            /// </summary>
            public string id, fileName, thumbnailFileName, worldName, createdAt, comment;
            public bool includedUi;
        }
        enum Panel { Worlds, Build, ModelStudio, SceneManager, Environment, Lighting, Cinema, City, Game, Avatar, Social, Market, Help, Admin, Explore, ModelBrowser, Learning, Gallery }
        enum SocialTab { Friends, DirectMessages, Forums, Community, Multiplayer, Feedback, Polls }
        /// <summary>
        /// A class rather than a struct, so a waypoint held in two places is one shared object.
        /// </summary>
        sealed class CinemaWaypoint { public Vector3 position; public Quaternion rotation; public float fieldOfView; }
    }
}
