using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen
{
    /// <summary>
    /// Dev tool: writes the LIVE hierarchy of every root Canvas, plus the UI-typed
    /// fields of the vanilla UI singletons, to a timestamped file in the plugin's
    /// config directory and logs where it went.
    ///
    /// The dump is deliberately verbose about RectTransforms: a "can't see / wrong
    /// size / doesn't work" bug is almost always a bad anchor, pivot or scale, so
    /// those are the values that appear on every node.
    ///
    /// Every Graphic node also records its color and material, Images record their
    /// sprite atlas + border + resolution + type, Texts record their font + size +
    /// style, components that DRIVE geometry (LayoutGroup, ContentSizeFitter,
    /// AspectRatioFitter) say so, and the Canvas header records its scale factor and
    /// pixels-per-unit.
    /// </summary>
    [SuppressMessage("ReSharper", "CollectionNeverQueried.Local")]
    internal static class UiDump
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.UiDump");

        // Depth guard: a runaway hierarchy must not be able to write an enormous file.
        private const int  MaxDepth = 12;

        /// <summary>Each component is wrapped in its own try: a node's custom script can
        /// throw inside a getter, and that must not abort the rest of the tree.</summary>
        private static string SafeAppearance(Component component)
        {
            try
            {
                return Appearance(component);
            }
            catch (Exception e)
            {
                return $"** reading this component threw {e.GetType().Name}: {e.Message} **";
            }
        }

        /// <summary>
        /// Everything that determines how a node draws or reads, or null when there is
        /// nothing (or nothing known) worth recording. RectTransform is NOT handled here
        /// - AppendTree prints its anchors/pivot/position/size on every node - and the
        /// Transform is not interesting at all.
        ///
        /// TMP_SubMeshUI / TMP_SubMesh are skipped: they render the same text a second
        /// time with their parent's settings, so recording them would only repeat it.
        /// </summary>
        [SuppressMessage("ReSharper", "ComplexConditionExpression")]
        private static string Appearance(Component component)
        {
            // These are Graphics too, so returning before the Graphic block also keeps their
            // colour out of the dump.
            if (component is TMP_SubMeshUI || component is TMP_SubMesh)
            {
                return null;
            }

            List<string> parts = new List<string>();

            // ----------------------------------------------------------- Graphic
            // Covers Image, RawImage and TMP_Text. material is only recorded when it
            // is NOT the stock one.
            if (component is Graphic graphic)
            {
                parts.Add($"color={Hex(graphic.color)}");
                try
                {
                    Material material = graphic.material;
                    // The match is on the material's name, so any material that happens to be
                    // named like the stock one is also left out.
                    if (material != null && material.name != "Default UI Material")
                    {
                        parts.Add($"material={material.name}");
                    }
                }
                catch (Exception e)
                {
                    parts.Add($"material=** threw {e.GetType().Name} **");
                }
            }

            // Only the first matching case runs, so a component gets at most one type-specific
            // block. Graphic colour and material are added above for every Graphic subclass
            // regardless of which case matches. Putting a base type above one of its subclasses
            // here would hide the subclass's block.
            switch (component)
            {
                case Image image:
                    AppendImage(parts, image);
                    break;

                case RawImage rawImage:
                    parts.Add($"texture={(rawImage.texture != null ? rawImage.texture.name : "(none)")}");
                    parts.Add(
                        $"uvRect=({rawImage.uvRect.x:0.##},{rawImage.uvRect.y:0.##},{rawImage.uvRect.width:0.##},{rawImage.uvRect.height:0.##})");
                    break;

                case TMP_Text tmp:
                    parts.Add($"font={(tmp.font != null ? tmp.font.name : "(none)")}");
                    if (tmp.fontSharedMaterial != null)
                    {
                        // The shared material decides the face / outline / underlay look
                        // the SDF shader draws.
                        parts.Add($"fontMaterial={tmp.fontSharedMaterial.name}");
                    }
                    parts.Add($"fontSize={tmp.fontSize:0.#}");
                    if (tmp.enableAutoSizing)
                    {
                        // The range is only printed when auto sizing is on. In that case fontSize
                        // above is the size TMP last chose within the range.
                        parts.Add($"autoSize={tmp.fontSizeMin:0.#}-{tmp.fontSizeMax:0.#}");
                    }
                    parts.Add($"style={tmp.fontStyle}");
                    parts.Add($"align={tmp.alignment}");
                    parts.Add($"overflow={tmp.overflowMode}");
                    parts.Add($"text={Sample(tmp.text)}");
                    break;

                case Text text:
                    parts.Add($"font={(text.font != null ? text.font.name : "(none)")}");
                    parts.Add($"fontSize={text.fontSize}");
                    parts.Add($"style={text.fontStyle}");
                    parts.Add($"text={Sample(text.text)}");
                    break;

                case Shadow shadow:   // also covers Outline, which is a Shadow subclass
                    parts.Add($"effectColor={Hex(shadow.effectColor)}");
                    parts.Add($"effectDistance={F(shadow.effectDistance)}");
                    break;

                case CanvasGroup canvasGroup:
                    parts.Add($"alpha={canvasGroup.alpha:0.##}");
                    parts.Add($"interactable={canvasGroup.interactable}");
                    parts.Add($"blocksRaycasts={canvasGroup.blocksRaycasts}");
                    break;

                case LayoutGroup group:
                    AppendLayoutGroup(parts, group);
                    break;

                case ContentSizeFitter fitter:
                    parts.Add($"horizontalFit={fitter.horizontalFit}");
                    parts.Add($"verticalFit={fitter.verticalFit}");
                    parts.Add("** DRIVES sizeDelta **");
                    break;

                case LayoutElement element:
                    parts.Add($"min=({element.minWidth:0.#},{element.minHeight:0.#})");
                    parts.Add($"preferred=({element.preferredWidth:0.#},{element.preferredHeight:0.#})");
                    parts.Add($"flexible=({element.flexibleWidth:0.#},{element.flexibleHeight:0.#})");
                    parts.Add($"ignoreLayout={element.ignoreLayout}");
                    break;

                case AspectRatioFitter fitter:
                    parts.Add($"aspectMode={fitter.aspectMode}");
                    parts.Add($"aspectRatio={fitter.aspectRatio:0.###}");
                    parts.Add("** DRIVES rect **");
                    break;

                case Selectable selectable:
                    parts.Add($"transition={selectable.transition}");
                    parts.Add($"interactable={selectable.interactable}");
                    // Only one of colors / spriteState / animation is actually in use;
                    // recording the other two would just be noise on the common path.
                    if (selectable.transition == Selectable.Transition.ColorTint)
                    {
                        ColorBlock colors = selectable.colors;
                        parts.Add($"normal={Hex(colors.normalColor)}");
                        parts.Add($"highlighted={Hex(colors.highlightedColor)}");
                        parts.Add($"pressed={Hex(colors.pressedColor)}");
                        parts.Add($"disabled={Hex(colors.disabledColor)}");
                    }
                    else if (selectable.transition == Selectable.Transition.SpriteSwap)
                    {
                        SpriteState state = selectable.spriteState;
                        parts.Add($"highlightedSprite={Name(state.highlightedSprite)}");
                        parts.Add($"pressedSprite={Name(state.pressedSprite)}");
                        parts.Add($"disabledSprite={Name(state.disabledSprite)}");
                    }
                    break;

                case RectMask2D rectMask:
                    parts.Add($"padding={rectMask.padding}");
                    break;

                case Mask mask:
                    parts.Add($"showMaskGraphic={mask.showMaskGraphic}");
                    break;

                case GuiBar guiBar:
                    // GuiBar rewrites its own bar's size every frame and restores
                    // m_originalColor in ResetColor(), so a theme must leave it alone.
                    parts.Add($"m_width={guiBar.m_width:0.#}");
                    parts.Add($"m_originalColor={Hex(guiBar.m_originalColor)}");
                    parts.Add($"m_bar={Name(guiBar.m_bar)}");
                    parts.Add("** writes its bar's sizeDelta.x every frame, and ResetColor() restores m_originalColor - DO NOT THEME **");
                    break;
            }

            // Returning null, rather than an empty string, tells both callers to print no
            // '+Component' line at all.
            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        private static void AppendImage([SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")] List<string> parts, Image image)
        {
            Sprite sprite = image.sprite;
            parts.Add($"sprite={Name(sprite)}");

            // overrideSprite wins over sprite when drawing, so a node whose drawn art
            // disagrees with its `sprite` entry is this.
            if (image.overrideSprite != null && image.overrideSprite != sprite)
            {
                parts.Add($"overrideSprite={Name(image.overrideSprite)}");
            }

            parts.Add($"type={image.type}");

            if (sprite != null)
            {
                Vector4 border = sprite.border;
                parts.Add($"border=({border.x:0.#},{border.y:0.#},{border.z:0.#},{border.w:0.#})");
                parts.Add($"ppu={sprite.pixelsPerUnit:0.#}");

                // The size of the sprite's cell in its texture; together with ppu it
                // tells the size the sprite is drawn at.
                parts.Add($"spriteRect=({sprite.rect.width:0.#}x{sprite.rect.height:0.#})");
                if (sprite.texture != null)
                {
                    parts.Add($"atlas={sprite.texture.name}");
                }

                // A Sliced/Tiled image without a 9-slice border draws as if type were
                // Simple, so flag it as well as recording the border.
                if ((image.type == Image.Type.Sliced || image.type == Image.Type.Tiled) &&
                    border == Vector4.zero)
                {
                    parts.Add("** type wants a border but the sprite has none - draws as Simple **");
                }
            }

            // fillCenter is printed for Sliced and Tiled images even when the sprite is missing.
            if (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled)
            {
                parts.Add($"fillCenter={image.fillCenter}");
            }
            if (image.type == Image.Type.Filled)
            {
                parts.Add($"fillMethod={image.fillMethod} fillAmount={image.fillAmount:0.##}");
            }

            if (image.preserveAspect)
            {
                parts.Add("preserveAspect=true");
            }
        }

        private static void AppendLayoutGroup(
            [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")] List<string> parts,
            LayoutGroup group)
        {
            // The order written is left, bottom, right, top, which is not the order RectOffset
            // lists its fields in.
            parts.Add($"padding={group.padding.left},{group.padding.bottom},{group.padding.right},{group.padding.top}");
            parts.Add($"childAlignment={group.childAlignment}");

            switch (group)
            {
                // HorizontalLayoutGroup and VerticalLayoutGroup both match here. The two are told
                // apart by the class name in the '+Component' label.
                case HorizontalOrVerticalLayoutGroup hv:
                    parts.Add($"spacing={hv.spacing:0.#}");
                    parts.Add($"childForceExpand=({hv.childForceExpandWidth},{hv.childForceExpandHeight})");
                    parts.Add($"childControlSize=({hv.childControlWidth},{hv.childControlHeight})");
                    break;
                case GridLayoutGroup grid:
                    parts.Add($"cellSize={F(grid.cellSize)}");
                    parts.Add($"spacing={F(grid.spacing)}");
                    // The constraint is printed with its count, as in FixedColumnCount/3. The
                    // count is printed even under Flexible, where it has no effect.
                    parts.Add($"constraint={grid.constraint}/{grid.constraintCount}");
                    break;
            }

            parts.Add("** DRIVES its children's anchoredPosition **");
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        private static string Hex(Color c)
        {
            // Color32 rounds, which is what you want when eyeballing / comparing themes.
            Color32 c32 = c;
            // Each channel becomes 0-255 before formatting, so Color(1, 0.5, 0, 1) prints as
            // #FF8000FF, and alpha is always the last pair.
            return $"#{c32.r:X2}{c32.g:X2}{c32.b:X2}{c32.a:X2}";
        }

        private static string Name([SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")] UnityEngine.Object o)
        {
            return o != null ? o.name : "(none)";
        }

        /// <summary>Quoted and collapsed: TMP_Text.text is multi-line and uncapped, and a
        /// raw newline inside the appearance block would destroy the dump's
        /// one-node-one-line property.</summary>
        private static string Sample(string s)
        {
            // Null and empty text both print as "", so the two cannot be told apart in the dump.
            if (string.IsNullOrEmpty(s)) return "\"\"";
            s = s.Replace("\n", "\\n").Replace("\r", "");
            // Text over 48 characters is cut to 48 and followed by "...". A 60-character string
            // therefore prints as its first 48 characters plus "...". Carriage returns are removed
            // and line feeds escaped first, so a CRLF line break counts as the two characters \n.
            return "\"" + (s.Length > 48 ? s.Substring(0, 48) + "..." : s) + "\"";
        }

        private static string F(Vector2 v)
        {
            return $"({v.x:0.##},{v.y:0.##})";
        }

        private static string F(Vector3 v)
        {
            return $"({v.x:0.##},{v.y:0.##},{v.z:0.##})";
        }

        /// <summary>
        /// Singleton read via reflection: the public static `instance` property, or
        /// else the static `m_instance` field. Only a live UnityEngine.Object counts.
        /// </summary>
        private static object GetSingleton(Type type)
        {
            PropertyInfo property = type.GetProperty("instance", BindingFlags.Static | BindingFlags.Public);
            if (property != null)
            {
                object value = property.GetValue(null);
                // The comparison uses Unity's overloaded null check, so a destroyed instance
                // counts as absent. In that case the m_instance field is still tried.
                if (value is UnityEngine.Object asObject && asObject != null)
                {
                    return value;
                }
            }

            // NonPublic is included because the backing field is usually private, unlike the
            // public property above.
            FieldInfo field = type.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                object value = field.GetValue(null);
                if (value is UnityEngine.Object asField && asField != null)
                {
                    return value;
                }
            }

            // Both lookups missing, or both yielding a null or destroyed object, leads to the "(no
            // live instance right now)" line.
            return null;
        }

        /// <summary>True for the UI handle types this dump is about - GameObject,
        /// Transform, Graphic, Canvas, Selectable and TMP_Text, or arrays of them. A
        /// sprite, texture, font or material is not a UI handle.</summary>
        private static bool IsUiType(Type t)
        {
            if (t.IsArray)
            {
                t = t.GetElementType();
            }

            return t != null && (
                typeof(GameObject).IsAssignableFrom(t) ||
                typeof(Transform).IsAssignableFrom(t) ||
                typeof(Graphic).IsAssignableFrom(t) ||
                typeof(Canvas).IsAssignableFrom(t) ||
                typeof(Selectable).IsAssignableFrom(t) ||
                typeof(TMPro.TMP_Text).IsAssignableFrom(t));
        }

        /// <summary>
        /// Writes the dump and returns the absolute path of the file it created.
        /// </summary>
        public static string Write()
        {
            // Built in a StringBuilder: hundreds of lines, written once.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("VikingOS live UI dump");
            sb.AppendLine($"generated  : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("VikingOS   : v0.11.0");
            // Screen.dpi is 0 when the platform cannot report it.
            sb.AppendLine($"screen     : {Screen.width}x{Screen.height}  dpi={Screen.dpi}  fullscreen={Screen.fullScreen} ({Screen.fullScreenMode})");
            sb.AppendLine($"session    : {SessionState.Describe()}");
            sb.AppendLine();

            // ----- the UI-typed fields of the vanilla singletons, resolved by field name
            AppendKnownRoots(sb);

            // Inactive canvases are included so a hidden panel still appears. SortMode None means
            // the canvas order can differ from one dump to the next.
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            sb.AppendLine($"=== {canvases.Length} Canvas(es) ===");
            sb.AppendLine();

            foreach (Canvas canvas in canvases)
            {
                AppendCanvas(sb, canvas);
            }

            // ----- write to the conventional per-plugin config directory
            string dir = ModPaths.ConfigDir;
            // CreateDirectory does nothing if the directory already exists, so this is safe to
            // call on every dump.
            Directory.CreateDirectory(dir);

            // The name has one-second resolution. Two dumps in the same second share a path, and
            // WriteAllText replaces the earlier file.
            string path = Path.Combine(dir, $"ui-dump-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

            File.WriteAllText(path, sb.ToString());

            Log.LogInfo($"UI dump written to {path}");

            return path;
        }

        // The vanilla singletons whose UI-typed fields are listed in the dump.
        private static readonly Type[] UiRootTypes =
        {
            typeof(Hud),
            typeof(InventoryGui),
            typeof(Minimap),
            typeof(Chat),
        };

        /// <summary>"--- Hud ---" then one "<field> : <path>" line per UI-typed field,
        /// or "(no live instance right now)". Array fields are walked element by
        /// element (`m_actions[0]`); a null or destroyed element is written as
        /// `(null)`.</summary>
        private static void AppendKnownRoots(System.Text.StringBuilder sb)
        {
            sb.AppendLine("=== Vanilla UI handles (reflected - every UI-typed field on each singleton) ===");
            sb.AppendLine();

            foreach (Type type in UiRootTypes)
            {
                object instance = GetSingleton(type);

                sb.AppendLine($"--- {type.Name} ---");

                if (instance == null)
                {
                    sb.AppendLine("  (no live instance right now)");
                    sb.AppendLine();
                    continue;
                }

                // GetSingleton only returns live objects, and every MonoBehaviour is a `Component`.
                AppendHandle(sb, "  (root)", ((Component)instance).gameObject);

                // These flags return public fields including inherited ones, but private fields
                // only as declared on this exact type.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!IsUiType(field.FieldType))
                    {
                        continue;
                    }

                    // A field whose read throws is skipped rather than aborting the
                    // whole handle set mid-write.
                    object value;
                    
                    try
                    {
                        value = field.GetValue(instance);
                    }

                    catch
                    {
                        continue;
                    }

                    // Each element gets its own line, so an array of 8 buttons produces m_x[0]
                    // through m_x[7]. An empty array produces no line.
                    if (value is Array array)
                    {
                        for (int i = 0; i < array.Length; i++)
                        {
                            AppendHandle(sb, $"  {field.Name}[{i}]", ResolveGameObject(array.GetValue(i)));
                        }
                    }

                    else
                    {
                        AppendHandle(sb, $"  {field.Name}", ResolveGameObject(value));
                    }
                }

                sb.AppendLine();
            }
        }

        /// <summary>null for a null object OR a destroyed one; otherwise the handle's
        /// GameObject. Liveness is checked before anything else is done with a value,
        /// because touching a destroyed object throws.</summary>
        // ReSharper disable once SuggestBaseTypeForParameter
        private static GameObject ResolveGameObject(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is GameObject go)
            {
                // Unity's overloaded != treats a destroyed GameObject as null, which maps it to
                // "(null)" instead of throwing later on go.transform.
                return go != null ? go : null;
            }

            if (value is Component component)
            {
                // component.gameObject is only read after the liveness check, because reading it
                // on a destroyed component throws.
                return component != null ? component.gameObject : null;
            }

            // A UI-typed non-Unity value (e.g. a wrapper) - not part of this dump.
            return null;
        }

        /// <summary>
        /// One field line, mirroring the tree walk at field scope: RectTransform
        /// geometry, world corners, the Graphic's raycast target, per-component
        /// Appearance and the ANIMATOR line. Deliberately does NOT print the Canvas
        /// block - the handle's owning canvas already has one in the tree section.
        /// </summary>
        /// <param name="go">Null/destroyed shows "(null)".</param>
        private static void AppendHandle(System.Text.StringBuilder sb, string label, GameObject go)
        {
            if (go == null)
            {
                sb.AppendLine($"{label,-36} : (null)");
                return;
            }

            // A plain Transform gives null here, so the geometry column and the worldCorners line
            // are both omitted for it.
            RectTransform rt = go.transform as RectTransform;
            
            string geom = rt != null
                ? $"  a[{F(rt.anchorMin)}..{F(rt.anchorMax)}] p{F(rt.pivot)} pos{F(rt.anchoredPosition)} size{F(rt.sizeDelta)} scale{F(rt.localScale)}"
                : "";

            // The label is left-aligned in 36 columns, and the continuation lines below use the
            // same width so their text lines up under it.
            sb.AppendLine($"{label,-36} : {HierarchyPath(go.transform)}   active={go.activeInHierarchy}{geom}");

            if (rt != null)
            {
                // World-space corners: show where the rect really ends up on screen.
                rt.GetWorldCorners(_corners);
                
                sb.AppendLine(
                    $"{"",-36}   worldCorners BL{F(_corners[0])} TL{F(_corners[1])} TR{F(_corners[2])} BR{F(_corners[3])}   lossyScale={rt.lossyScale.x:0.###}");
            }

            // The serialized handle may itself be a Graphic.
            Graphic graphic = go.GetComponent<Graphic>();
            if (graphic != null)
            {
                sb.AppendLine($"{"",-36}   graphic={graphic.GetType().Name} raycastTarget={graphic.raycastTarget}");
            }

            // Every component with appearance/layout data.
            foreach (Component component in go.GetComponents<Component>())
            {
                // Missing-script entries are skipped here because Components() already lists them
                // in the node's header.
                if (component == null)
                {
                    continue;
                }

                string appearance = SafeAppearance(component);
                if (appearance != null)
                {
                    sb.AppendLine($"{"",-36}   +{component.GetType().Name}: {appearance}");
                }
            }

            AppendAnimator(sb, go, 36);
        }

        /// <summary>
        /// One line for a node's Animator, with its clip names: an animated node
        /// overwrites whatever is applied to it, so a re-apply must run in LateUpdate.
        /// </summary>
        /// <param name="go">The same GameObject the '+Component' line sits under.</param>
        private static void AppendAnimator(System.Text.StringBuilder sb, GameObject go, int pad)
        {
            Animator animator = go.GetComponent<Animator>();
            
            if (animator == null)
            {
                return;
            }

            string clips = "(no controller)";

            if (animator.runtimeAnimatorController != null)
            {
                List<string> names = new List<string>();
                
                // Several states can share a clip, so a clip name may appear more than once in the
                // list.
                foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                {
                    // A destroyed/missing asset can survive in the array.
                    if (clip != null)
                    {
                        names.Add(clip.name);
                    }
                }

                clips = names.Count > 0 ? string.Join(",", names.ToArray()) : "(no clips)";
            }

            // An empty string padded to width 1, plus pad - 1 spaces, gives exactly pad spaces.
            // With pad = 36 the marker lines up under the 36-column label of AppendHandle.
            sb.AppendLine(
                $"{"",-1}{new string(' ', pad - 1)}   ** ANIMATOR ** enabled={animator.enabled} clips=[{clips}]  <- re-apply must run in LateUpdate");
        }

        private static void AppendCanvas(System.Text.StringBuilder sb, Canvas canvas)
        {
            // The tree walk below descends into child canvases, so handling only root canvases
            // here covers every canvas exactly once.
            if (!canvas.isRootCanvas)
            {
                // Nested canvases are printed inside their root's tree, so a node is
                // never printed twice under two canvases.
                return;
            }

            sb.AppendLine($"--- Canvas: {HierarchyPath(canvas.transform)} ---");
            sb.AppendLine($"  renderMode        : {canvas.renderMode}");
            sb.AppendLine($"  worldCamera       : {(canvas.worldCamera != null ? canvas.worldCamera.name : "(none)")}");
            sb.AppendLine($"  sortingOrder      : {canvas.sortingOrder}   sortingLayer={canvas.sortingLayerName}");

            // scaleFactor, referencePixelsPerUnit and pixelPerfect are the Canvas knobs
            // that decide how UI units map to screen pixels.
            sb.AppendLine($"  scaleFactor       : {canvas.scaleFactor}");
            // These are the values of the Canvas itself. The CanvasScaler block below prints its
            // own settings, which may differ from them.
            sb.AppendLine($"  referencePixels   : {canvas.referencePixelsPerUnit}");
            sb.AppendLine($"  pixelPerfect      : {canvas.pixelPerfect}");

            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            if (scaler == null)
            {
                sb.AppendLine("  CanvasScaler      : (none)");
            }
            else
            {
                sb.AppendLine($"  CanvasScaler.mode : {scaler.uiScaleMode}");
                sb.AppendLine($"    referenceRes    : {scaler.referenceResolution}");
                sb.AppendLine($"    screenMatch     : {scaler.screenMatchMode}  match={scaler.matchWidthOrHeight}");
                sb.AppendLine($"    scaleFactor     : {scaler.scaleFactor}");
                sb.AppendLine($"    refPixelsPerUnit: {scaler.referencePixelsPerUnit}");
            }

            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            
            sb.AppendLine($"  GraphicRaycaster  : " +
                          (raycaster != null
                              ? $"present (blockingObjects={raycaster.blockingObjects}, ignoreReversed={raycaster.ignoreReversedGraphics})"
                              : "ABSENT"));

            // For a GuiScaler canvas, relate the scaler's factor to the plain
            // 1920x1080 reference fit to show the GUI scale actually in effect.
            if (canvas.GetComponent<GuiScaler>() != null && scaler != null)
            {
                // Worked example: a 2560x1440 screen gives min(1.333, 1.333) = 1.333. If the
                // CanvasScaler reports a scaleFactor of 1.6, impliedGuiScale is 1.6 / 1.333 = 1.2.
                // On 1920x1200 the height ratio is 1.111, so the width ratio of 1.0 is used.
                float geometricFactor = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
                
                // A zero-sized screen would make geometricFactor 0 and the division meaningless,
                // so NaN is printed instead.
                float impliedGuiScale = geometricFactor > 0
                    ? scaler.scaleFactor / geometricFactor
                    : float.NaN;

                sb.AppendLine(
                    $"  GuiScaler         : present   geometricFactor={geometricFactor:0.####}   impliedGuiScale={impliedGuiScale:0.####}");
                sb.AppendLine(
                    $"    canvas rect in canvas units = {Screen.width / scaler.scaleFactor:0.#} x {Screen.height / scaler.scaleFactor:0.#}");
            }

            sb.AppendLine();
            sb.AppendLine("  tree (name | components | anchorMin/Max | pivot | anchoredPos | sizeDelta | scale)");
            sb.AppendLine("       followed by one '+Component: key=value ...' line per component with appearance or layout data:");
            AppendTree(sb, canvas.transform, 0);
            sb.AppendLine();
        }

        private static void AppendTree(System.Text.StringBuilder sb, Transform t, int depth)
        {
            // Depths 0 through 12 are printed, which is 13 levels including the canvas itself.
            // Anything deeper is dropped without a marker line.
            if (depth > MaxDepth)
            {
                return;
            }

            // The root canvas is indented 4 spaces and each level adds 2, so depth 12 is indented
            // 28. The '+Component' lines below a node add 4 more.
            string indent = new string(' ', 4 + depth * 2);
            RectTransform rt = t as RectTransform;

            string geom = rt != null
                ? $"a[{F(rt.anchorMin)}..{F(rt.anchorMax)}] p{F(rt.pivot)} pos{F(rt.anchoredPosition)} size{F(rt.sizeDelta)} scale{F(rt.localScale)}"
                : "(not a RectTransform)";

            // activeSelf is used, so a node whose parent is inactive but which is itself active
            // shows no [inactive] tag. AppendHandle instead prints activeInHierarchy.
            sb.AppendLine(
                $"{indent}{t.name}{(t.gameObject.activeSelf ? "" : " [inactive]")} | {Components(t)} | {geom}");

            // One indented line per component that carries appearance or layout data:
            // e.g. an effectColor whose alpha is 0 renders nothing, and only these
            // lines show it.
            foreach (Component component in t.GetComponents<Component>())
            {
                if (component == null)
                {
                    continue;
                }

                string appearance = SafeAppearance(component);
                if (appearance != null)
                {
                    sb.AppendLine($"{indent}    +{component.GetType().Name}: {appearance}");
                }
            }

            for (int i = 0; i < t.childCount; i++)
            {
                AppendTree(sb, t.GetChild(i), depth + 1);
            }
        }

        /// <summary>
        /// Non-RectTransform components only; RectTransform is already shown by every
        /// node's geometry column. A missing script is reported as such - it is
        /// exactly the kind of thing that silently breaks a node and must not be hidden.
        /// </summary>
        private static string Components(Transform t)
        {
            List<string> names = new List<string>();

            foreach (Component component in t.GetComponents<Component>())
            {
                if (component == null)
                {
                    names.Add("<missing script>");
                    continue;
                }

                string type = component.GetType().Name;

                // The check is by short type name, so any component class named Transform or
                // RectTransform is left out too.
                if (type == "RectTransform" || type == "Transform")
                {
                    continue;
                }

                names.Add(type);
            }

            return names.Count > 0 ? string.Join(",", names.ToArray()) : "-";
        }

        /// <summary>The transform's names from the root down, joined with '/'.</summary>
        private static string HierarchyPath(Transform t)
        {
            List<string> parts = new List<string>();

            while (t != null)
            {
                // Inserting at the front builds a root-first path, so a node "Bar" under "Hud"
                // under "Canvas" prints as Canvas/Hud/Bar.
                parts.Insert(0, t.name);
                t = t.parent;
            }

            return string.Join("/", parts.ToArray());
        }

        /// <summary>AppendHandle's reusable GetWorldCorners buffer.</summary>
        private static readonly Vector3[] _corners = new Vector3[4];
    }
}
