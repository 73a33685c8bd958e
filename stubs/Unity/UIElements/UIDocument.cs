// Stand-in for Unity's UI Toolkit: UIDocument, its panel settings and assets (UXML views, style sheets); it shows the live documents to the player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode;
    }

    /// <summary>A style sheet asset (.uss), known by its name. Nothing applies its rules: there is no layout engine.</summary>
    public class StyleSheet : ScriptableObject { }

    /// <summary>A UXML view: element types (Button, Label, TextField, anything else a VisualElement) with their name, text and class.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        XElement root;

        internal static VisualTreeAsset FromUxml(string text) => new VisualTreeAsset { root = XElement.Parse(text) };

        public void CloneTree(VisualElement target)
        {
            foreach (XElement x in root.Elements().Where(x => x.Name.LocalName != "Style")) target.Add(Build(x));
        }

        static VisualElement Build(XElement x)
        {
            VisualElement e = x.Name.LocalName switch { "Button" => new Button(), "Label" => new Label(), "TextField" => new TextField(), _ => new VisualElement() };
            e.name = (string)x.Attribute("name");
            if (e is TextElement t) t.text = (string)x.Attribute("text") ?? "";
            foreach (string c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            foreach (XElement child in x.Elements()) e.Add(Build(child));
            return e;
        }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        public PanelSettings panelSettings;
        public float sortingOrder;
        /// <summary>Made when the document is enabled, dropped when it is disabled.</summary>
        public VisualElement rootVisualElement { get; private set; }

        void OnEnable() => rootVisualElement = new VisualElement();
        void OnDisable() => rootVisualElement = null;

        // The player's screen, click and type reach UI Toolkit through these; a document must exist for anything to show.
        static UIDocument()
        {
            Display.toolkitLister = () => FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(d => d.isActiveAndEnabled && d.rootVisualElement != null).SelectMany(d => Shown(d.rootVisualElement)).ToList();
            Display.toolkitClick = c => Click((VisualElement)c.Element);
            Display.toolkitType = (c, text) => { if (c.Element is TextField f && f.enabledInHierarchy) f.value = text; };
        }

        /// <summary>The displayed buttons, text fields, labels with text and other elements that take a pointer press.</summary>
        static IEnumerable<ShownControl> Shown(VisualElement e)
        {
            if (e.style.display.value == DisplayStyle.None) yield break;
            string kind = e switch
            {
                Button => "button",
                TextField => "textfield",
                Label l => string.IsNullOrEmpty(l.text) ? null : "label",
                _ => e.pickingMode == PickingMode.Position && e.Handles<PointerDownEvent>() ? "element" : null,
            };
            if (kind != null)
                yield return new ShownControl { Kind = kind, Text = (e as TextElement)?.text ?? (e as TextField)?.value ?? "", Tooltip = e.tooltip, Enabled = e.enabledInHierarchy, Rect = e.worldBound, Element = e };
            foreach (VisualElement child in e.children.ToList())
                foreach (ShownControl c in Shown(child)) yield return c;
        }

        /// <summary>A left click: pointer down and up (bubbling to the parents), then the Button's clicked. A disabled element takes no input.</summary>
        static void Click(VisualElement e)
        {
            if (!e.enabledInHierarchy) return;
            Vector2 at = e.worldBound.center;
            e.SendEvent(new PointerDownEvent { position = at });
            e.SendEvent(new PointerUpEvent { position = at });
            (e as Button)?.Click();
        }
    }
}
