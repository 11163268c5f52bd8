/*
 * Draws a floating text label, and optionally an item icon, on a chest face, driven by tag data
 * stored on the chest's network object. Each enabled component registers in a shared list, and
 * Tick processes a few of them per call in round-robin order. Process re-reads the tag only when
 * the object's data revision changes, builds the TextMeshPro child on first need, and re-lays it
 * out whenever the static ConfigVersion differs from the one it last applied. Layout comes from
 * the chest's mesh bounds and per-type settings, while fonts and a single outline material are
 * shared statically by all labels.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.TextCore.LowLevel;

namespace ChestTag
{
    internal class ChestLabel : MonoBehaviour
    {
        private const int PerFrame = 8;

        /// <summary>
        /// Every enabled label; OnEnable and OnDisable keep it in step, and _cursor indexes the
        /// next one Tick will process.
        /// </summary>
        private static readonly List<ChestLabel> Registry = new List<ChestLabel>();
        private static int _cursor;
        private const string LabelObjectName = "ChestTag_Label";
        private const string IconObjectName = "ChestTag_Icon";
        private const string PreferredFont = "Valheim-AveriaSerifLibre";
        private static TMP_FontAsset _gameFont;
        private static TMP_FontAsset _customFont;
        private static string _customFontName;
        private static bool _fontWarned;
        private static Material _outlineMaterial;
        /// <summary>
        /// ConfigVersion last written into the shared outline material; -1 forces the next
        /// UpdateOutlineMaterial call to apply settings.
        /// </summary>
        private static int _outlineVersion = -1;
        private static TMP_FontAsset _outlineFont;
        private const float OutlineWidthUnit = 0.2f;
        /// <summary>
        /// Raising this value makes each built label re-run ApplyLayout on its next Process and the
        /// outline material refresh once.
        /// </summary>
        internal static int ConfigVersion;

        private Container _container;
        private ZNetView _nview;
        private GameObject _labelGo;
        private TextMeshPro _tmp;
        private GameObject _iconGo;
        private SpriteRenderer _iconRenderer;
        private string _iconName = string.Empty;
        private TagData _data;
        private Bounds _bounds;
        private bool _hasBounds;
        /// <summary>
        /// uint.MaxValue marks the tag as not read yet, so the first Process always decodes it;
        /// setting it back forces a re-read on the next pass.
        /// </summary>
        private uint _lastRevision = uint.MaxValue;
        private int _appliedConfigVersion = -1;

        /// <summary>
        /// Adds at most one ChestLabel per container and hands it the container so Process need not
        /// look it up.
        /// </summary>
        internal static void Attach(Container container)
        {
            if (container.GetComponent<ChestLabel>() == null)
                container.gameObject.AddComponent<ChestLabel>()._container = container;
        }

        private void OnEnable()
        {
            Registry.Add(this);
        }

        private void OnDisable()
        {
            Registry.Remove(this);
        }

        /// <summary>
        /// Visits at most PerFrame labels per call, resuming where the last call stopped: with 20
        /// labels, calls cover 0-7, then 8-15, then 16-19 and 0-3 after the cursor wraps. Without a
        /// graphics device nothing is drawn, so nothing is processed.
        /// </summary>
        internal static void Tick()
        {
            if (Registry.Count == 0 || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            int batch = Mathf.Min(PerFrame, Registry.Count);
            for (int i = 0; i < batch; i++)
            {
                // Checked before each access, since the list can shrink between calls and leave
                // the cursor past its end.
                if (_cursor >= Registry.Count) _cursor = 0;
                Registry[_cursor].Process();
                _cursor++;
            }
        }

        internal static void DestroyAll()
        {
            // Iterates a copy; the list is cleared right after, so Tick stops visiting these
            // labels before Unity's deferred Destroy runs their OnDisable.
            foreach (ChestLabel label in Registry.ToArray())
            {
                if (label._labelGo != null) UnityEngine.Object.Destroy(label._labelGo);
                if (label._iconGo != null) UnityEngine.Object.Destroy(label._iconGo);
                UnityEngine.Object.Destroy(label);
            }
            Registry.Clear();
        }

        /// <summary>
        /// Components are looked up lazily because Attach supplies only the container; the tag is
        /// decoded only when the ZDO's data revision differs from the last one seen, while layout
        /// and distance are checked on every visit.
        /// </summary>
        private void Process()
        {
            if (_container == null) _container = GetComponent<Container>();
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_container == null || _nview == null || !_nview.IsValid()) return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;
            uint revision = zdo.DataRevision;
            if (revision != _lastRevision)
            {
                _lastRevision = revision;
                ApplyData(ChestData.Read(zdo));
            }

            // Only built labels need re-layout here; unbuilt ones pick up the current config when
            // Build runs ApplyLayout.
            if (_labelGo != null && _appliedConfigVersion != ConfigVersion) ApplyLayout();
            UpdateDistance();
        }

        private void UpdateDistance()
        {
            if (_labelGo == null) return;
            float maxDistance = ChestTagPlugin.MaxDistance.Value;
            Player player = Player.m_localPlayer;
            // A max distance of zero or less turns culling off, and without a local player the
            // label stays shown. Squared lengths avoid a square root, so with a max of 10 a player
            // 12 units away gives 144 > 100 and hides it.
            bool visible = maxDistance <= 0f || player == null
                || (player.transform.position - transform.position).sqrMagnitude
                    <= maxDistance * maxDistance;
            MeshRenderer textRenderer = _labelGo.GetComponent<MeshRenderer>();
            if (textRenderer != null && textRenderer.enabled != visible) textRenderer.enabled = visible;
            if (_iconRenderer != null && _iconRenderer.enabled != visible) _iconRenderer.enabled = visible;
        }

        /// <summary>Re-reads the tag now instead of waiting for the next poll.</summary>
        internal void RefreshNow()
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;
            // Recording the revision first keeps the next Process from decoding the same data
            // again.
            _lastRevision = zdo.DataRevision;
            ApplyData(ChestData.Read(zdo));
        }

        private void ApplyData(TagData data)
        {
            _data = data;
            // Hiding rather than destroying keeps the built objects for reuse if the tag later
            // gets text or an icon.
            if (!data.IsVisible)
            {
                if (_labelGo != null) _labelGo.SetActive(false);
                SetIcon(string.Empty);
                return;
            }
            // Build also fails while the chest has no measurable mesh, and the same sentinel reset
            // makes the next Process try again.
            if (_labelGo == null && !Build())
            {
                _lastRevision = uint.MaxValue; // retry once the font has loaded
                return;
            }
            _tmp.text = data.Text ?? string.Empty;
            _labelGo.SetActive(true);
            if (!SetIcon(data.Icon)) _lastRevision = uint.MaxValue; // item database not ready yet; retry
            // Layout runs after the icon is set because spacing depends on whether an icon sprite
            // is active.
            ApplyLayout();
            UpdateDistance();
        }

        /// <summary>Looks up the supplied item's sprite and (re)shows the icon. Returns false
        /// while the item database is not available yet.</summary>
        private bool SetIcon(string prefab)
        {
            prefab = prefab ?? string.Empty;
            // Returns early when this icon is already shown or both names are empty; a name whose
            // lookup found no sprite leaves _iconGo null, so it is looked up again on each call.
            if (prefab == _iconName && (prefab.Length == 0 || _iconGo != null)) return true;
            _iconName = prefab;
            Sprite sprite = null;
            if (prefab.Length > 0)
            {
                if (ObjectDB.instance == null)
                {
                    // Clearing the stored name keeps the early return above from treating this
                    // name as applied, so the caller's retry looks it up again.
                    _iconName = string.Empty;
                    return false;
                }
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                Sprite[] icons = itemDrop != null ? itemDrop.m_itemData.m_shared.m_icons : null;
                // Only the first of the item's icons is used; an unknown prefab or one without
                // icons hides the icon.
                sprite = icons != null && icons.Length > 0 ? icons[0] : null;
            }
            if (sprite == null)
            {
                if (_iconGo != null) _iconGo.SetActive(false);
                return true;
            }
            if (_iconGo == null)
            {
                // Created once and reused, parented without keeping world position so ApplyLayout
                // can place it in chest-local space.
                _iconGo = new GameObject(IconObjectName);
                _iconGo.transform.SetParent(transform, false);
                _iconRenderer = _iconGo.AddComponent<SpriteRenderer>();
            }
            _iconRenderer.sprite = sprite;
            _iconGo.SetActive(true);
            return true;
        }

        private bool Build()
        {
            TMP_FontAsset font = GetFont();
            if (font == null) return false;
            if (!_hasBounds) _hasBounds = TryComputeBounds(out _bounds);
            if (!_hasBounds) return false;

            GameObject go = new GameObject(LabelObjectName);
            // Built inactive and parented in local space; ApplyData activates it once text is set.
            go.SetActive(false);
            go.transform.SetParent(transform, false);

            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            tmp.font = font;
            tmp.fontSharedMaterial = GetOutlineMaterial(font);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // Auto sizing lets TMP shrink text down to 0.1 to fit the box ApplyLayout sets; rich
            // text is off so tag text is shown literally.
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.1f;
            tmp.richText = false;
            tmp.raycastTarget = false;

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            _labelGo = go;
            _tmp = tmp;
            // This first layout runs while the object is inactive, so text measurement is skipped;
            // ApplyData lays it out again after activation.
            ApplyLayout();
            return true;
        }

        private void ApplyLayout()
        {
            // Recorded even when layout bails out below, so Process does not retry on every visit
            // until the config changes again.
            _appliedConfigVersion = ConfigVersion;
            if (_labelGo == null || _tmp == null || !_hasBounds) return;
            TypeSettings settings = ChestTagPlugin.GetTypeSettings(ChestRules.PrefabName(gameObject));

            // With front = +Z, side works out to -X, so LeftSide faces +X and RightSide faces -X.
            Vector3 front = settings.FrontFlipped.Value ? Vector3.back : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, -front);
            Vector3 face = front;
            switch (_data.Face)
            {
                case LabelFace.LeftSide: face = -side; break;
                case LabelFace.RightSide: face = side; break;
            }
            // The label's horizontal axis on the chosen face; for a +Z face it is -X.
            Vector3 across = Vector3.Cross(Vector3.up, -face);
            Vector3 ext = _bounds.extents;
            // Faces are axis-aligned, so the face's Z component picks which extents give depth and
            // width: extents (0.8, 0.5, 0.4) on a Z face give depth 0.4, width 1.6 and height 1.0.
            bool alongZ = Mathf.Abs(face.z) > 0.5f;
            float depth = alongZ ? ext.z : ext.x;
            float width = (alongZ ? ext.x : ext.z) * 2f;
            float height = ext.y * 2f;

            // Offsets are fractions of the face size: OffsetX 0.1 on a 1.6 wide face moves the
            // label 0.16 across, after clamping to the plugin's limits.
            float horiz = Mathf.Clamp(settings.OffsetX.Value, -ChestTagPlugin.MaxOffset,
                ChestTagPlugin.MaxOffset) * width;
            float vert = Mathf.Clamp(settings.OffsetY.Value, ChestTagPlugin.MinOffsetY,
                ChestTagPlugin.MaxOffsetY) * height;

            bool hasText = !string.IsNullOrEmpty(_data.Text);
            bool hasIcon = _iconGo != null && _iconGo.activeSelf
                && _iconRenderer != null && _iconRenderer.sprite != null;
            // Icon size = the sprite's largest edge in metres (aspect kept).
            float iconSpan = hasIcon ? Mathf.Clamp(settings.IconSize.Value, 0.2f, 0.9f) * height : 0f;
            // With a 1.0 tall face and IconSize 0.3 the icon spans 0.3 and the gap is 0.045, the
            // numbers in the row example below; the gap exists only when text and icon share the
            // label.
            float gap = (hasText && hasIcon) ? iconSpan * 0.15f : 0f;
            IconPosition placement = ChestTagPlugin.IconPlacement.Value;
            bool horizontal = placement == IconPosition.Left || placement == IconPosition.Right;
            bool both = hasText && hasIcon;

            // The text box is sized to the plane and TMP auto-shrinks the text to fit. When an icon
            // shares the label, one sizing pass measures the text's rendered bounds and the
            // positions are computed from those.
            float textW = width * 0.8f;
            float textH = height * 0.5f;
            ((RectTransform)_tmp.transform).sizeDelta = new Vector2(textW, textH);
            _tmp.fontSizeMax = settings.MaxTextSize.Value;
            // fontSize is reset to the maximum each time so auto sizing shrinks from the top
            // again.
            _tmp.fontSize = settings.MaxTextSize.Value;
            // Disabling the TextMeshPro component hides the text for icon-only tags while the
            // object stays active to carry the position.
            _tmp.enabled = hasText;

            float measuredW = textW;
            float measuredH = textH;
            // Measuring forces a fresh mesh and runs only on an active label; otherwise the full
            // text box size is used, and results are kept between 0.01 and the box size.
            if (both && _labelGo.activeInHierarchy)
            {
                _tmp.ForceMeshUpdate();
                measuredW = Mathf.Min(Mathf.Max(_tmp.textBounds.size.x, 0.01f), textW);
                measuredH = Mathf.Min(Mathf.Max(_tmp.textBounds.size.y, 0.01f), textH);
            }

            float textPos = 0f;
            float iconPos = 0f;
            float textUp = 0f;
            float iconUp = 0f;
            if (both)
            {
                if (horizontal)
                {
                    // Icon, gap and text are centred as one row: with a 0.3 icon span, 0.045 gap
                    // and 0.6 text width, the row starts at -0.4725, the icon centre is at -0.3225
                    // and the text centre at 0.1725. Right placement mirrors these.
                    float start = -(iconSpan + gap + measuredW) * 0.5f;
                    float iconCenter = start + iconSpan * 0.5f;
                    float textCenter = start + iconSpan + gap + measuredW * 0.5f;
                    if (placement == IconPosition.Left) { iconPos = iconCenter; textPos = textCenter; }
                    else { iconPos = -iconCenter; textPos = -textCenter; }
                }
                else
                {
                    // The stacked case mirrors the row: with icon 0.3, gap 0.045 and text height
                    // 0.2, top is 0.2725, the icon centre 0.1225 and the text centre -0.1725;
                    // other placements flip the signs.
                    float top = (iconSpan + gap + measuredH) * 0.5f;
                    float iconCenter = top - iconSpan * 0.5f;
                    float textCenter = top - iconSpan - gap - measuredH * 0.5f;
                    if (placement == IconPosition.Above) { iconUp = iconCenter; textUp = textCenter; }
                    else { iconUp = -iconCenter; textUp = -textCenter; }
                }
            }

            // The shared anchor sits 0.01 in front of the face surface, shifted by the configured
            // offsets; text and icon are placed relative to it.
            Vector3 pos = _bounds.center + face * (depth + 0.01f) + across * horiz
                + Vector3.up * vert;

            // The label's forward axis points into the chest, which makes the text read from
            // outside the chosen face.
            Quaternion rotation = Quaternion.LookRotation(-face, Vector3.up);
            Transform lt = _labelGo.transform;
            lt.localPosition = pos + across * textPos + Vector3.up * textUp;
            lt.localRotation = rotation;
            if (_iconGo != null && hasIcon)
            {
                Vector3 spriteSize = _iconRenderer.sprite.bounds.size;
                // Scale maps the sprite's longest edge to iconSpan: a 0.64 by 0.48 sprite with
                // span 0.3 gets scale 0.46875; the 0.0001 floor avoids dividing by zero.
                float spriteSpan = Mathf.Max(spriteSize.x, spriteSize.y, 0.0001f);
                float scale = iconSpan / spriteSpan;
                // The icon nudge moves only the icon, also as a fraction of face width and height.
                float nudgeAcross = Mathf.Clamp(settings.IconOffsetX.Value, -ChestTagPlugin.MaxIconOffset,
                    ChestTagPlugin.MaxIconOffset) * width;
                float nudgeUp = Mathf.Clamp(settings.IconOffsetY.Value, -ChestTagPlugin.MaxIconOffset,
                    ChestTagPlugin.MaxIconOffset) * height;
                Transform it = _iconGo.transform;
                it.localPosition = pos + across * (iconPos + nudgeAcross)
                    + Vector3.up * (iconUp + nudgeUp);
                it.localRotation = rotation;
                it.localScale = new Vector3(scale, scale, scale);
            }

            // Font and material are re-resolved here so a changed font setting reaches labels that
            // are already built.
            TMP_FontAsset resolvedFont = GetFont();
            if (resolvedFont != null)
            {
                if (_tmp.font != resolvedFont) _tmp.font = resolvedFont;
                _tmp.fontSharedMaterial = GetOutlineMaterial(resolvedFont);
            }
            // Opacity applies to the text colour, the icon tint and the outline colour alike,
            // never below 0.1.
            float alpha = Mathf.Clamp(ChestTagPlugin.Opacity.Value, 0.1f, 1f);
            Color color = Palette.Get(_data.Color);
            color.a = alpha;
            _tmp.color = color;
            if (_iconRenderer != null) _iconRenderer.color = new Color(1f, 1f, 1f, alpha);
            FontStyles style = FontStyles.Normal;
            if (ChestTagPlugin.BoldText.Value) style |= FontStyles.Bold;
            if (ChestTagPlugin.SmallCapsText.Value) style |= FontStyles.SmallCaps;
            _tmp.fontStyle = style;
            // Needed because GetOutlineMaterial refreshes outline settings only when it rebuilds
            // the material.
            UpdateOutlineMaterial();
        }

        /// <summary>
        /// All labels share one outline material, rebuilt when none exists or a different font is
        /// asked for. For a custom font it copies the game font's material and swaps in the custom
        /// atlas and its SDF scale and weight values; otherwise it copies the font's own material.
        /// </summary>
        private static Material GetOutlineMaterial(TMP_FontAsset font)
        {
            if (_outlineMaterial == null || _outlineFont != font)
            {
                _outlineFont = font;
                TMP_FontAsset gameFont = GetGameFont();
                if (font != gameFont && gameFont != null
                    && gameFont.material != null && font.material != null)
                {
                    Material source = font.material;
                    _outlineMaterial = new Material(gameFont.material);
                    _outlineMaterial.SetTexture(ShaderUtilities.ID_MainTex,
                        source.GetTexture(ShaderUtilities.ID_MainTex));
                    _outlineMaterial.SetFloat(ShaderUtilities.ID_GradientScale,
                        source.GetFloat(ShaderUtilities.ID_GradientScale));
                    _outlineMaterial.SetFloat(ShaderUtilities.ID_TextureWidth,
                        source.GetFloat(ShaderUtilities.ID_TextureWidth));
                    _outlineMaterial.SetFloat(ShaderUtilities.ID_TextureHeight,
                        source.GetFloat(ShaderUtilities.ID_TextureHeight));
                    _outlineMaterial.SetFloat(ShaderUtilities.ID_WeightNormal,
                        source.GetFloat(ShaderUtilities.ID_WeightNormal));
                    _outlineMaterial.SetFloat(ShaderUtilities.ID_WeightBold,
                        source.GetFloat(ShaderUtilities.ID_WeightBold));
                }
                else
                {
                    _outlineMaterial = new Material(font.material);
                }
                _outlineMaterial.name = "ChestTag_Outline";
                // Resetting the version forces the new material to receive the current outline
                // settings.
                _outlineVersion = -1;
                UpdateOutlineMaterial();
            }
            return _outlineMaterial;
        }

        private static void UpdateOutlineMaterial()
        {
            // Runs once per ConfigVersion: a thickness of 1 gives an outline width of 0.2 after
            // clamping to 0..MaxOutline, 0 turns the outline keyword off, and face dilation is set
            // to the same width.
            if (_outlineMaterial == null || _outlineVersion == ConfigVersion) return;
            _outlineVersion = ConfigVersion;
            float width = Mathf.Clamp(ChestTagPlugin.OutlineThickness.Value, 0f, ChestTagPlugin.MaxOutline)
                * OutlineWidthUnit;
            if (width > 0f) _outlineMaterial.EnableKeyword(ShaderUtilities.Keyword_Outline);
            else _outlineMaterial.DisableKeyword(ShaderUtilities.Keyword_Outline);
            _outlineMaterial.SetColor(ShaderUtilities.ID_OutlineColor,
                new Color(0f, 0f, 0f, Mathf.Clamp(ChestTagPlugin.Opacity.Value, 0.1f, 1f)));
            _outlineMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
            _outlineMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, width);
            _outlineMaterial.SetFloat(ShaderUtilities.ID_OutlineSoftness, 0f);
            ShaderUtilities.GetShaderPropertyIDs();
            // UpdateShaderRatios recomputes TMP's scale ratios for the new widths.
            ShaderUtilities.UpdateShaderRatios(_outlineMaterial);
        }

        /// <summary>Resolves the configured font, falling back to the game font.</summary>
        private static TMP_FontAsset GetFont()
        {
            // A custom name is loaded once per distinct value; a name that failed to load keeps
            // using the game font until the setting changes.
            string name = ChestTagPlugin.FontName.Value;
            if (string.IsNullOrEmpty(name) || name == ChestTagPlugin.GameFont) return GetGameFont();
            if (_customFont != null && _customFontName == name) return _customFont;
            if (_customFontName == name) return GetGameFont();

            _customFontName = name;
            _customFont = LoadCustomFont(name);
            return _customFont != null ? _customFont : GetGameFont();
        }

        private static TMP_FontAsset LoadCustomFont(string name)
        {
            string file = ChestTagPlugin.FindFontFile(name);
            if (file == null)
            {
                ChestTagPlugin.Log.LogWarning("Font '" + name + "' was not found in " +
                    ChestTagPlugin.FontsDir + "; using the default font.");
                return null;
            }
            try
            {
                // Builds a dynamic SDF font asset from the file at sampling size 90 with padding 9
                // on a 1024 by 1024 atlas.
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(new Font(file), 90, 9,
                    GlyphRenderMode.SDFAA, 1024, 1024);
                if (asset == null || asset.material == null)
                {
                    ChestTagPlugin.Log.LogWarning("Could not create a font from '" + file +
                        "'; using the default font.");
                    return null;
                }
                asset.name = "ChestTag_" + name;

                // Without fallbacks every glyph absent from the font renders as an empty box.
                TMP_FontAsset gameFont = GetGameFont();
                if (gameFont != null) asset.fallbackFontAssetTable = new List<TMP_FontAsset> { gameFont };
                return asset;
            }
            catch (System.Exception ex)
            {
                ChestTagPlugin.Log.LogWarning("Could not load font '" + file + "': " + ex.Message +
                    ". Using the default font.");
                return null;
            }
        }

        private static TMP_FontAsset GetGameFont()
        {
            // Only a found font is cached, so while none is loaded each call searches again; the
            // warning still appears just once.
            if (_gameFont != null) return _gameFont;

            TMP_FontAsset fallback = null;
            // An exact name match wins at once; otherwise the first font whose name contains
            // Averia is used.
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font == null) continue;
                if (font.name == PreferredFont)
                {
                    _gameFont = font;
                    return _gameFont;
                }
                if (fallback == null && font.name.Contains("Averia")) fallback = font;
            }
            _gameFont = fallback;

            if (_gameFont == null && !_fontWarned)
            {
                _fontWarned = true;
                ChestTagPlugin.Log.LogWarning("No Valheim TMP font found (" + PreferredFont +
                    "); labels will not be shown.");
            }
            return _gameFont;
        }

        /// <summary>Visual bounds of the chest's own meshes, in local space.</summary>
        private bool TryComputeBounds(out Bounds result)
        {
            result = default(Bounds);
            bool found = false;
            GameObject open = _container != null ? _container.m_open : null;
            // Only active meshes count; the label and icon children and anything under the opening
            // lid are skipped so they do not stretch the bounds.
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf.sharedMesh == null) continue;
                if (mf.gameObject.name == LabelObjectName) continue;
                if (mf.gameObject.name == IconObjectName) continue;
                if (open != null && mf.transform.IsChildOf(open.transform)) continue; // opening lid

                Bounds local = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits of i choose each corner's sign: i = 5 (binary 101) gives +x, -y, +z.
                    Vector3 corner = local.center + new Vector3(
                        (i & 1) == 0 ? -local.extents.x : local.extents.x,
                        (i & 2) == 0 ? -local.extents.y : local.extents.y,
                        (i & 4) == 0 ? -local.extents.z : local.extents.z);
                    // Corners go from mesh-local to world to chest-local, so rotated or scaled
                    // child meshes still yield an axis-aligned box in the chest's space.
                    Vector3 p = transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds a zero-size box, which later corners grow.
                    if (!found) { result = new Bounds(p, Vector3.zero); found = true; }
                    else result.Encapsulate(p);
                }
            }
            return found;
        }
    }
}
