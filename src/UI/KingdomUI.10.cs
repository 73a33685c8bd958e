/*
 * Draws two immediate-mode GUI panels of KingdomUI, the modelling studio and the scene manager,
 * both reading and driving state on `sandbox`. DrawModelStudioPanel picks one of three layouts by
 * testing sandbox flags in order: Edit Poly inside isolated modelling, isolated modelling alone,
 * and otherwise a launcher card. The first two layouts return early, so only one layout draws per
 * GUI pass. Buttons call sandbox methods directly, and the ones that leave the studio also set
 * `panel` to Panel.City. The scene manager filters the level's pieces by search text, folds every
 * grass piece into one grouped row placed first, and keeps its scroll position in `sceneScroll`
 * between passes.
 */
using System.Linq;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        private void DrawModelStudioPanel()
        {
            // This layout draws only when isolation and Edit Poly are both on. Its box stretches
            // with the screen, ending 52 px above the bottom edge.
            if(sandbox.IsolatedModellingActive&&sandbox.EditPolyEnabled){float x=166f;GUI.Box(new Rect(x,78,266,Screen.height-130),GUIContent.none,GUI.skin.box);GUI.Label(new Rect(x+16,LeftPanelShift,234,28),"EDIT POLY",title);
            if(GUI.Button(new Rect(x+142,90,108,28),"EXIT EDIT"))sandbox.SetEditPoly(false);
            // Edit Poly is switched off before isolation ends, and the panel then goes back to the
            // city view.
            if(GUI.Button(new Rect(x+142,122,108,28),"RETURN LEVEL")){sandbox.SetEditPoly(false);sandbox.ExitIsolatedModelling();panel=Panel.City;}
            // The count follows the active mode: Edge uses the edge count, Face uses the face
            // count, and any other mode uses the vertex count. For example, Face mode with 3 faces
            // selected reads "Face • 3 selected", and with none selected it reads "select".
            int n=sandbox.MeshMode==MeshSelectionMode.Edge?sandbox.SelectedMeshEdgeCount:sandbox.MeshMode==MeshSelectionMode.Face?sandbox.SelectedMeshFaceCount:sandbox.SelectedMeshVertexCount;GUI.Label(new Rect(x+16,120,120,34),$"{sandbox.MeshMode}  •  {(n>0?n+" selected":"select")}",small);
            // GUI.backgroundColor is global GUI state. It is saved here so the cyan highlight on
            // the active mode button can be undone before the next buttons are drawn.
            GUI.Label(new Rect(x+16,158,234,20),"SELECTION LEVEL",small);Color oldBg=GUI.backgroundColor;
            GUI.backgroundColor=sandbox.MeshMode==MeshSelectionMode.Vertex?new Color(.25f,.85f,1):oldBg;
            if(GUI.Button(new Rect(x+16,182,72,36),"VERTEX"))sandbox.SetMeshSelectionMode(MeshSelectionMode.Vertex);
            GUI.backgroundColor=sandbox.MeshMode==MeshSelectionMode.Edge?new Color(.25f,.85f,1):oldBg;
            if(GUI.Button(new Rect(x+96,182,66,36),"EDGE"))sandbox.SetMeshSelectionMode(MeshSelectionMode.Edge);
            GUI.backgroundColor=sandbox.MeshMode==MeshSelectionMode.Face?new Color(.25f,.85f,1):oldBg;
            if(GUI.Button(new Rect(x+170,182,80,36),"FACE"))sandbox.SetMeshSelectionMode(MeshSelectionMode.Face);
            GUI.backgroundColor=oldBg;
            // Clicking the active region tool again turns it off and falls back to Pointer. Clicking
            // a different tool switches straight to it, so at most one of Rect, Circle and Lasso
            // is ever marked with a tick.
            if(GUI.Button(new Rect(x+16,228,70,34),sandbox.SelectionTool==RegionSelectionTool.Rectangle?"✓ RECT":"▱ RECT"))sandbox.SetRegionSelectionTool(sandbox.SelectionTool==RegionSelectionTool.Rectangle?RegionSelectionTool.Pointer:RegionSelectionTool.Rectangle);
            if(GUI.Button(new Rect(x+LeftPanelShift,228,70,34),sandbox.SelectionTool==RegionSelectionTool.Circle?"✓ CIRCLE":"○ CIRCLE"))sandbox.SetRegionSelectionTool(sandbox.SelectionTool==RegionSelectionTool.Circle?RegionSelectionTool.Pointer:RegionSelectionTool.Circle);
            if(GUI.Button(new Rect(x+168,228,82,34),sandbox.SelectionTool==RegionSelectionTool.Lasso?"✓ LASSO":"⌁ LASSO"))sandbox.SetRegionSelectionTool(sandbox.SelectionTool==RegionSelectionTool.Lasso?RegionSelectionTool.Pointer:RegionSelectionTool.Lasso);
            // LOOP and RING are clickable only in Edge mode while an element index of 0 or more is
            // selected. The same call picks a loop when given false and a ring when given true.
            GUI.enabled=sandbox.MeshMode==MeshSelectionMode.Edge&&sandbox.SelectedMeshElement>=0;
            if(GUI.Button(new Rect(x+16,270,80,32),"LOOP"))sandbox.SelectEdgeLoop(false);if(GUI.Button(new Rect(x+102,270,80,32),"RING"))sandbox.SelectEdgeLoop(true);
            // GUI.enabled is reset before CLEAR, so CLEAR stays clickable whatever the mode or
            // selection.
            GUI.enabled=true;if(GUI.Button(new Rect(x+188,270,62,32),"CLEAR"))sandbox.ClearMeshElementSelection();
            GUI.Label(new Rect(x+16,310,234,20),"MOVE SELECTION",small);
            // Each press nudges the selection 0.1 units along one world axis. X − passes (-0.1, 0,
            // 0), and Z − passes (0, 0, -0.1) because Vector3.back points down negative Z.
            if(GUI.Button(new Rect(x+16,334,70,30),"X −"))sandbox.MoveSelectedMeshElement(Vector3.left*.1f);
            if(GUI.Button(new Rect(x+94,334,70,30),"X +"))sandbox.MoveSelectedMeshElement(Vector3.right*.1f);
            if(GUI.Button(new Rect(x+172,334,36,30),"Y−"))sandbox.MoveSelectedMeshElement(Vector3.down*.1f);
            if(GUI.Button(new Rect(x+214,334,36,30),"Y+"))sandbox.MoveSelectedMeshElement(Vector3.up*.1f);
            if(GUI.Button(new Rect(x+16,370,112,30),"Z −"))sandbox.MoveSelectedMeshElement(Vector3.back*.1f);
            if(GUI.Button(new Rect(x+138,370,112,30),"Z +"))sandbox.MoveSelectedMeshElement(Vector3.forward*.1f);
            GUI.Label(new Rect(x+16,408,234,20),"MESH OPERATIONS",small);GUI.enabled=sandbox.MeshMode==MeshSelectionMode.Face&&sandbox.SelectedMeshElement>=0;
            if(GUI.Button(new Rect(x+16,432,112,32),"EXTRUDE"))sandbox.ExtrudeSelectedFace(.3f);GUI.enabled=sandbox.SelectedMeshElement>=0;
            if(GUI.Button(new Rect(x+138,432,112,32),"BEVEL"))sandbox.BevelSelectedMeshElement(.12f);GUI.enabled=true;
            if(GUI.Button(new Rect(x+16,470,234,32),"SUBDIVIDE MESH"))sandbox.SubdivideSelectedMesh();
            GUI.Label(new Rect(x+16,510,234,20),"SMOOTHING GROUPS",small);
            if(GUI.Button(new Rect(x+16,534,112,30),"SMOOTH"))sandbox.SetMeshSmoothing(true);
            if(GUI.Button(new Rect(x+138,534,112,30),"HARD EDGES"))sandbox.SetMeshSmoothing(false);
            GUI.Label(new Rect(x+16,572,234,20),"MODIFIERS",small);
            // Each modifier is chosen by its string name, and all four are applied with the same
            // 0.2 amount.
            if(GUI.Button(new Rect(x+16,596,112,30),"RELAX"))sandbox.ApplyEditPolyModifier("Relax",.2f);if(GUI.Button(new Rect(x+138,596,112,30),"SPHERIFY"))sandbox.ApplyEditPolyModifier("Spherify",.2f);
            if(GUI.Button(new Rect(x+16,632,112,30),"TAPER"))sandbox.ApplyEditPolyModifier("Taper",.2f);if(GUI.Button(new Rect(x+138,632,112,30),"TWIST"))sandbox.ApplyEditPolyModifier("Twist",.2f);
            GUI.Label(new Rect(x+16,670,234,20),"MODELLING VIEWS",small);
            if(GUI.Button(new Rect(x+16,694,234,32),sandbox.FourViewportMode?"✓ FOUR VIEWS  (4)":"FOUR VIEWS  (4)"))sandbox.ToggleFourViewportMode();
            // The reference buttons differ only in the preset they pass, and SIDE REF passes the
            // Right preset.
            if(GUI.Button(new Rect(x+16,732,72,30),"FRONT REF"))ChooseModellingReference(CameraViewPreset.Front);
            if(GUI.Button(new Rect(x+96,732,72,30),"SIDE REF"))ChooseModellingReference(CameraViewPreset.Right);
            if(GUI.Button(new Rect(x+176,732,74,30),"BACK REF"))ChooseModellingReference(CameraViewPreset.Back);
            if(GUI.Button(new Rect(x+16,768,112,30),"TOP REF"))ChooseModellingReference(CameraViewPreset.Top);
            // CLEAR REFS is disabled until at least one reference image exists.
            GUI.enabled=sandbox.ReferenceImageCount>0;
            if(GUI.Button(new Rect(x+138,768,112,30),"CLEAR REFS"))sandbox.ClearModellingReferences();
            GUI.enabled=true;
            // The fourth-view picker appears only in four-view mode. It uses the same save, tint
            // and restore pattern as the selection-level buttons.
            if(sandbox.FourViewportMode){
                GUI.Label(new Rect(x + 16,804,72,24),"4TH VIEW",small);
                Color old=GUI.backgroundColor;
                GUI.backgroundColor=sandbox.FourthViewportView==CameraViewPreset.Bottom?new Color(.25f,.85f,1):old;
                if(GUI.Button(new Rect(x + 84,802,54,28),"BOTTOM"))sandbox.SetFourthViewportView(CameraViewPreset.Bottom);
                GUI.backgroundColor=sandbox.FourthViewportView==CameraViewPreset.Left?new Color(.25f,.85f,1):old;
                if(GUI.Button(new Rect(x + 142,802,50,28),"LEFT"))sandbox.SetFourthViewportView(CameraViewPreset.Left);
                GUI.backgroundColor=sandbox.FourthViewportView==CameraViewPreset.Right?new Color(.25f,.85f,1):old;
                if(GUI.Button(new Rect(x + 196,802,54,28),"RIGHT"))sandbox.SetFourthViewportView(CameraViewPreset.Right);
                GUI.backgroundColor=old;
            }
            // Quadrant captions are placed from the screen size: the left column sits around 25%
            // of the width, the right column around 75%, and the lower row 6 px below mid-height.
            // On a 1920 px wide screen the PERSPECTIVE box starts at 1440 − 58 = 1382 with width
            // 116, so it is centred at 1440.
            if(sandbox.FourViewportMode){
                // The style is built as a copy of `small`, so the centring, bold weight and white
                // text do not change the shared style.
                GUIStyle v=new GUIStyle(small){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold};v.normal.textColor=Color.white;
                GUI.Box(new Rect(Screen.width*.25f-IslandOverlayHeight,76,88,22),"TOP",v);
                GUI.Box(new Rect(Screen.width*.75f-58,76,116,22),"PERSPECTIVE",v);
                GUI.Box(new Rect(Screen.width*.25f-IslandOverlayHeight,Screen.height*.5f+6f,88,22),"SIDE",v);
                // The fourth caption names whichever preset is chosen, upper-cased, so Bottom
                // shows as "BOTTOM".
                GUI.Box(new Rect(Screen.width*.75f-IslandOverlayHeight,Screen.height*.5f+6f,88,22),sandbox.FourthViewportView.ToString().ToUpperInvariant(),v);
            }
            // Returning here keeps the object-tool and launcher layouts from drawing over the Edit
            // Poly panel.
            return;}
            // This is the object-tool layout, reached when isolation is on but Edit Poly is off.
            if(sandbox.IsolatedModellingActive){
                float x=166;GUI.Box(new Rect(x,78,266,330),GUIContent.none,GUI.skin.box);GUI.Label(new Rect(x+16,94,234,28),"3D MODELLING",title);GUI.Label(new Rect(x+16,126,234,36),"Object tools — drag the colored viewport handles.",new GUIStyle(small){wordWrap=true});
                GUI.Label(new Rect(x+16,174,234,20),"TRANSFORM",small);Color old=GUI.backgroundColor;
                // Tools are set by assigning sandbox.Tool directly, and the highlighted button
                // always matches the current tool.
                GUI.backgroundColor=sandbox.Tool==TransformTool.Move?new Color(.25f,.85f,1):old;if(GUI.Button(new Rect(x+16,198,70,44),"W\nMOVE"))sandbox.Tool=TransformTool.Move;
                GUI.backgroundColor=sandbox.Tool==TransformTool.Rotate?new Color(.25f,.85f,1):old;if(GUI.Button(new Rect(x+94,198,70,44),"E\nROTATE"))sandbox.Tool=TransformTool.Rotate;
                GUI.backgroundColor=sandbox.Tool==TransformTool.Scale?new Color(.25f,.85f,1):old;if(GUI.Button(new Rect(x+172,198,78,44),"R\nSCALE"))sandbox.Tool=TransformTool.Scale;
                // EDIT POLY only sets the flag. The next GUI pass then takes the first branch and
                // draws the Edit Poly layout instead.
                GUI.backgroundColor=old;if(GUI.Button(new Rect(x+16,258,234,44),"EDIT POLY"))sandbox.SetEditPoly(true);if(GUI.Button(new Rect(x+16,314,234,38),"FRAME MODEL  (F)"))sandbox.FrameSelected();if(GUI.Button(new Rect(x+16,360,234,38),"RETURN TO LEVEL")){sandbox.ExitIsolatedModelling();panel=Panel.City;}
                return;
            }
            // The launcher card is at most 520 px wide and centred on the screen. At 1280 px wide,
            // w = 520 and x0 = 380. At 600 px wide, w = 390 and x0 = 105.
            float w=Mathf.Min(520,Screen.width-210),x0=(Screen.width-w)*.5f;GUI.Box(new Rect(x0,LeftPanelShift,w,290),GUIContent.none,GUI.skin.box);GUI.Label(new Rect(x0+24,112,w-48,32),"ISOLATED 3D MODELLING",title);GUI.Label(new Rect(x0+24,150,w-48,54),sandbox.IsolatedModellingActive?"Only the working item is visible. Move, rotate, scale, recolor, or use Edit Poly; all edits stay linked to the level.":"Start a new model immediately, or select an existing level object and edit it here. Everything returns to the level with your changes intact.",new GUIStyle(small){wordWrap=true});
            if(!sandbox.IsolatedModellingActive){
                // With a selection, two buttons of (w − 56) / 2 each share the row, with 24 px
                // side margins and an 8 px gap, which adds up to exactly w. Without a selection, a
                // single full-width START NEW MODEL button is shown.
                if(sandbox.Selected!=null){if(GUI.Button(new Rect(x0+24,220,(w-56)*.5f,48),new GUIContent("EDIT SELECTED","Isolates the selected level object and keeps every edit linked to it.")))sandbox.EnterIsolatedModelling();if(GUI.Button(new Rect(x0+32+(w-56)*.5f,220,(w-56)*.5f,48),new GUIContent("START NEW MODEL","Creates a new editable cube and opens it in the modelling studio.")))sandbox.StartNewIsolatedModel();}else if(GUI.Button(new Rect(x0+24,220,w-48,48),new GUIContent("START NEW MODEL","Creates a new editable cube so you can begin modelling without selecting anything first.")))sandbox.StartNewIsolatedModel();
            }else{if(GUI.Button(new Rect(x0+24,220,(w-56)*.5f,48),"RETURN TO LEVEL")){sandbox.ExitIsolatedModelling();panel=Panel.City;}if(GUI.Button(new Rect(x0+32+(w-56)*.5f,220,(w-56)*.5f,48),sandbox.EditPolyEnabled?"EXIT EDIT POLY":"ENTER EDIT POLY"))sandbox.SetEditPoly(!sandbox.EditPolyEnabled);}
            GUI.Label(new Rect(x0+24,286,w-48,68),"Workflow: select in Level → isolate here → edit → Return to Level. You can repeat this at any time without exporting or duplicating the model.",new GUIStyle(small){wordWrap=true});
        }
        /// <summary>
        /// Every reference button ends in this same console warning, whatever view is passed.
        /// </summary>
        private void ChooseModellingReference(CameraViewPreset view){Debug.LogWarning("Reference image browsing requires a platform file-browser integration in a player build.");}
        private void DrawSceneManagerPanel()
        {
            float x=NavigationWidth,top=68f;
            GUI.Box(new Rect(x,top,430,Screen.height-top),GUIContent.none,GUI.skin.box);
            GUI.Label(new Rect(x+20,top+18,390,30),"SCENE MANAGER",title);
            // Null entries are skipped in the count, and grass pieces are counted as well.
            GUI.Label(new Rect(x+20,top+50,230,20),$"{sandbox.Pieces.Count(p=>p!=null)} objects in this level",small);
            if(GUI.Button(new Rect(x+430-142,top+42,122,32),new GUIContent("SHOW ALL","Makes every hidden scene object visible again.")))sandbox.ShowAllPieces();
            // The field is redrawn each pass from `sceneSearch`, so the typed text survives
            // between frames.
            sceneSearch=GUI.TextField(new Rect(x+20,top+84,390,34),sceneSearch);
            // A null search is treated as empty, and surrounding spaces are trimmed before
            // matching.
            string query=(sceneSearch??"").Trim();
            var grassPieces=sandbox.Pieces.Where(sandbox.IsGrassPiece).ToList();
            // The grass row shows when any grass exists and the query is empty or appears,
            // ignoring case, inside the fixed keyword phrase. "VEG" matches it, while "tree" does
            // not.
            bool grassMatches=grassPieces.Count>0 && (query.Length==0 || "grass vegetation patches strands".IndexOf(query,System.StringComparison.OrdinalIgnoreCase)>=0);
            // Ordinary rows are non-null, non-grass pieces whose object name contains the query,
            // ignoring case. An empty query keeps all of them.
            var pieces=sandbox.Pieces.Where(p=>p!=null&&!sandbox.IsGrassPiece(p)&&(query.Length==0||p.gameObject.name.IndexOf(query,System.StringComparison.OrdinalIgnoreCase)>=0)).ToList();
            int rowCount=pieces.Count+(grassMatches?1:0);
            var viewport=new Rect(x+14,top+130,402,Screen.height-top-146);
            // Each row takes 46 px (a 40 px card plus a 6 px gap), with 8 px of padding. Ten rows
            // need 468 px, but the content is never shorter than the viewport minus 4.
            float contentHeight=Mathf.Max(viewport.height-4,rowCount*46+8);
            sceneScroll=GUI.BeginScrollView(viewport,sceneScroll,new Rect(0,0,380,contentHeight));
            int drawnRows=0;
            if(grassMatches){
                // Green means every patch is visible, amber means some are, and grey means none
                // are.
                float y0=4;bool anyVisible=grassPieces.Any(p=>p.gameObject.activeSelf);bool allVisible=grassPieces.All(p=>p.gameObject.activeSelf);
                GUI.Box(new Rect(2,y0,372,40),GUIContent.none,card);
                Color old=GUI.backgroundColor;GUI.backgroundColor=allVisible?new Color(.38f,.82f,.42f):anyVisible?new Color(.75f,.68f,.28f):new Color(.38f,.40f,.44f);
                // The eye button acts on the whole group: if any patch is visible it hides all of
                // them, so a mixed group is hidden. Only a fully hidden group is shown again.
                if(GUI.Button(new Rect(8,y0+5,44,30),new GUIContent(anyVisible?"EYE":"OFF",anyVisible?"Hide every grass patch as one group.":"Show every grass patch again.")))sandbox.SetAllGrassVisible(!anyVisible);
                GUI.backgroundColor=old;GUI.enabled=anyVisible;
                // The strand total is an estimate at 220 per patch, so 5 patches read "~1,100".
                int totalStrands=grassPieces.Count*220;
                if(GUI.Button(new Rect(58,y0+5,308,30),new GUIContent($"Grass  ({grassPieces.Count} patches • ~{totalStrands:N0} strands)","Grass is grouped to keep the Scene Manager compact. Selects the first visible patch.")))
                {
                    // The name button is disabled when no patch is visible, and the null check
                    // still guards the case where no active patch is found.
                    var target=grassPieces.FirstOrDefault(p=>p.gameObject.activeSelf);
                    if(target!=null){sandbox.SelectAndFramePiece(target);panel=Panel.City;}
                }
                // Setting drawnRows to 1 pushes every ordinary row down one 46 px slot.
                GUI.enabled=true;drawnRows=1;
            }
            for(int i=0;i<pieces.Count;i++)
            {
                // A row's y is 4 + (i + drawnRows) × 46, so with the grass row present the first
                // object sits at y = 50.
                var p=pieces[i];float y=4+(i+drawnRows)*46;bool visible=p.gameObject.activeSelf;
                GUI.Box(new Rect(2,y,372,40),GUIContent.none,card);
                Color old=GUI.backgroundColor;
                GUI.backgroundColor=visible?new Color(.35f,.85f,1):new Color(.38f,.40f,.44f);
                if(GUI.Button(new Rect(8,y+5,44,30),new GUIContent(visible?"EYE":"OFF",visible?"Hide this object.":"Show this object again.")))
                    sandbox.SetPieceVisible(p,!visible);
                GUI.backgroundColor=old;
                // The eye button is drawn before this, so a hidden object can still be shown
                // again, but it cannot be selected while hidden.
                GUI.enabled=visible;
                if(GUI.Button(new Rect(58,y+5,308,30),new GUIContent(p.gameObject.name,"Select and frame this object in the level.")))
                {
                    sandbox.SelectAndFramePiece(p);panel=Panel.City;
                }
                GUI.enabled=true;
            }
            GUI.EndScrollView();
            // The message is drawn after the scroll view ends, in panel coordinates, over the
            // empty list area.
            if(rowCount==0)GUI.Label(new Rect(x+30,top+156,370,48),"No scene objects match this search.",new GUIStyle(small){alignment=TextAnchor.MiddleCenter});
        }
    }
}
