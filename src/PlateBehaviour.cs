/*
 * Carries the local player between two pads on a flat plate that has a convex collider, an icon
 * quad and a text label. Create builds the object and docks it at the pad nearest the player. Each
 * Update then does one of two things. While travelling, it moves the plate point by point along a
 * three-point path with the player parented to it. While idle, it tracks whether the player stands
 * on the plate: after a delay it boards them through StartRide then StartMove, and it jumps to the
 * other pad when the player comes clearly closer to it. On arrival the pads swap and the ride
 * ends. If the rider steps off mid-trip the plate destroys itself, and OnDestroy releases the
 * rider before freeing the plate's materials and icon mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>
    /// 移動板。2枚の <see cref="PadBehaviour"/> の間でプレイヤーを運ぶリフトです。
    ///
    /// <para>
    /// 移動経路 = 出発パッドから上へ立ち上がる区間 → 到着パッドの上空 → パッドへ収まる下向き区間
    /// </para>
    /// </summary>
    public class PlateBehaviour : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ドックのめり込み量。
        /// </summary>
        private const float DockSink = 0.01f;

        // ---- 移動 ----

        /// <summary>
        /// パッド上面 (DeckPoint) から板までの高さ。
        /// </summary>
        private const float PlateLift = 0.0793f;

        /// <summary>移動速度 (m/s)。</summary>
        private const float MoveSpeed = 4f;
        /// <summary>
        /// A path point counts as reached once the plate is within this distance (0.02 m).
        /// </summary>
        private const float ArriveDistance = 0.02f;

        /// <summary>出現判定の間引き。Update 毎に判定を走らせない。</summary>
        private const float CallInterval = 0.15f;
        /// <summary>
        /// Two slots, one per end; the far end is always reached as 1 - _current.
        /// </summary>
        private readonly PadBehaviour[] _pads = new PadBehaviour[2];

        // ---- アイコン表示 ----

        /// <summary>
        /// アイコン用クワッドのメッシュ寸法 (m)。表示サイズは localScale で調整する。
        /// </summary>
        private const float IconMeshSize = 0.9f;
        /// <summary>
        /// Kept at 0 or 1; rewritten by SetPads, TryAppear and arrival in TickPath.
        /// </summary>
        private int _current; // _pads の有効なインデックス

        /// <summary>
        /// Index of the path point being approached; TickPath ends the trip once it passes the last
        /// of the three points.
        /// </summary>
        private int _pathIndex; // _path の有効なインデックス
        /// <summary>
        /// True from StartMove until arrival or destruction; while true, Update only drives the
        /// path.
        /// </summary>
        private bool _moving;
        /// <summary>
        /// Time.time before which TryAppear does nothing, throttling it to once per CallInterval.
        /// </summary>
        private float _nextCallCheck;
        /// <summary>
        /// Seconds the player has stood on the plate while _hasLeft is set; boarding happens when
        /// it reaches BoardDelay.
        /// </summary>
        private float _boardTimer;
        /// <summary>
        /// Time.time when the player first left the presence zone; 0 means no absence is being
        /// timed.
        /// </summary>
        private float _awaySince;

        /// <summary>乗客が離れたと見なすまでの猶予 (秒)。</summary>
        private const float ArmDelay = 0.25f;

        /// <summary>乗客の立ち位置がどこまで広がったら出現を許すか。</summary>
        private const float PresenceMargin = 0.4f;

        /// <summary>乗客の足が板よりどこまで上にあったら出現を許すか (m)。</summary>
        private const float PresenceAbove = 1.6f;

        /// <summary>乗客の足が板よりどこまで下にあったら出現を許すか (m)。</summary>
        private const float PresenceBelow = 0.6f;

        /// <summary>現在のパッドより、これだけ近くなければ移動しない (m)。</summary>
        private const float RelocateHysteresis = 0.5f;

        private Transform _iconQuad;
        /// <summary>
        /// Unrotated layout offsets written by UpdatePlateLayout; UpdateFacing rotates them around
        /// the plate centre each frame.
        /// </summary>
        private Vector3 _iconBaseLocalPosition;
        private Vector3 _textBaseLocalPosition;
        private MeshFilter _iconFilter;
        private MeshRenderer _iconRenderer;
        private Material _iconMaterial;
        private Material _plateMaterial;
        private TextMesh _plateTextMesh;
        private Material _plateTextMaterial;
        /// <summary>
        /// Font cache shared by all plates and resolved again only when the language changes.
        /// </summary>
        private static Font _plateFont;
        private static bool _plateFontResolved;
        private static string _plateFontLanguage;
        private Player _rider;
        /// <summary>
        /// Interpolation the rider had before boarding, restored by EndRide.
        /// </summary>
        private RigidbodyInterpolation _riderInterpolation;
        /// <summary>
        /// While set, UpdateFacing is skipped so icon and text hold their orientation; set on
        /// standing and boarding, cleared when the player leaves the presence zone.
        /// </summary>
        private bool _facingFrozen;
        /// <summary>
        /// Filled by StartMove with exactly three points: lift point, point over the target pad,
        /// target dock.
        /// </summary>
        private readonly List<Vector3> _path = new List<Vector3>();
        private string _pairName = string.Empty;

        /// <summary>
        /// 乗客が一度板から離れたことを表す。
        /// 生成直後や到着直後に、立ったままの乗客をすぐ運び出さないためのラッチ。
        /// </summary>
        private bool _hasLeft = true;
        /// <summary>
        /// Last UV range written to the icon mesh; the (-1,-1) start makes the first comparison in
        /// RefreshIcon differ from a sprite range so the UVs get written.
        /// </summary>
        private Vector2 _iconUvMin = new Vector2(-1f, -1f);
        private Vector2 _iconUvMax = new Vector2(-1f, -1f);

        internal PadBehaviour CurrentPad
        {
            // Can be null when SetPads cleared the slot in use.
            get { return _pads[_current]; }
        }

        internal bool HasPad(PadBehaviour pad)
        {
            // A null argument never matches, even when one slot is empty.
            return pad != null && (_pads[0] == pad || _pads[1] == pad);
        }

        /// <summary>両パッドを結び直す。使用中パッドを置き換えたときに呼ぶ。</summary>
        public void SetPads(PadBehaviour a, PadBehaviour b)
        {
            _pads[0] = a;
            _pads[1] = b;
            // If the slot in use was emptied, travel stops and the path is dropped; the index
            // falls back to slot 0, else slot 1, which may also be null.
            if (_pads[_current] == null)
            {
                _moving = false;
                _path.Clear();
                _current = _pads[0] != null ? 0 : 1;
            }

            // Only an idle plate without a rider snaps to its dock; when the pad is null,
            // GetDockPosition returns the current position, so nothing moves.
            if (!_moving && _rider == null)
            {
                Vector3 dock = GetDockPosition(_current);
                if (dock != transform.position)
                {
                    transform.position = dock;
                }
            }
        }

        /// <summary>2枚のパッドをつなぐ移動板を新規生成する。</summary>
        public static PlateBehaviour Create(PadBehaviour a, PadBehaviour b, string pairName)
        {
            // Returns null without a network scene or either pad, so callers must check the
            // result.
            if (ZNetScene.instance == null || a == null || b == null)
            {
                return null;
            }

            GameObject go = new GameObject("mp_plate_" + pairName);

            GameObject visual = new GameObject("visual");
            visual.layer = MovingPlatformPlugin.PieceLayer;
            visual.transform.SetParent(go.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            MeshFilter filter = visual.AddComponent<MeshFilter>();
            filter.sharedMesh = MeshFactory.PlateMesh;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            // Falls back to the neutral material when no ring material is returned.
            renderer.sharedMaterial = MovingPlatformPlugin.CreateRingMaterial() ?? MovingPlatformPlugin.GetNeutralMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Convex collider on the visual child; IsPlayerStanding accepts a hit on it because it
            // is a child of the plate.
            MeshCollider meshCollider = visual.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = filter.sharedMesh;
            meshCollider.convex = true;

            PlateBehaviour created = go.AddComponent<PlateBehaviour>();
            created._pairName = pairName;
            created._pads[0] = a;
            created._pads[1] = b;
            // Docks at the pad nearest the local player's feet within the call radius, else slot
            // 0; a missing player gives a foot position of the origin.
            created._current = created.NearestPadIndex(PlayerUtil.GetFootPosition(Player.m_localPlayer));
            created.transform.position = created.GetDockPosition(created._current);
            created._plateMaterial = renderer.sharedMaterial;

            // 板の上面にアイコン用の薄いクワッドを置く。
            GameObject iconGo = new GameObject("plate_icon");
            iconGo.layer = MovingPlatformPlugin.PieceLayer;
            iconGo.transform.SetParent(go.transform, false);
            // The icon sits 0.006 m above the plate top and the text 0.012 m, so the text lies
            // just over the icon.
            iconGo.transform.localPosition = new Vector3(0f, 0.006f, 0f);
            iconGo.transform.localRotation = Quaternion.identity;
            iconGo.transform.localScale = Vector3.one;

            MeshFilter iconFilter = iconGo.AddComponent<MeshFilter>();
            iconFilter.sharedMesh = MeshFactory.CreateQuad(IconMeshSize);

            MeshRenderer iconRenderer = iconGo.AddComponent<MeshRenderer>();
            iconRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            iconRenderer.receiveShadows = false;
            iconRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            iconRenderer.sharedMaterial = MovingPlatformPlugin.CreateDecalMaterial(Color.white, 3100, "mp_plate_icon");
            created._iconQuad = iconGo.transform;
            created._iconFilter = iconFilter;
            created._iconRenderer = iconRenderer;
            created._iconMaterial = iconRenderer.sharedMaterial;

            GameObject textGo = new GameObject("plate_text");
            textGo.layer = MovingPlatformPlugin.PieceLayer;
            textGo.transform.SetParent(go.transform, false);
            textGo.transform.localPosition = new Vector3(0f, 0.012f, 0f);
            // The 90 degree tilt about X lays the text flat on the plate top; UpdateFacing
            // reapplies this tilt after turning it.
            textGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            textGo.transform.localScale = Vector3.one;

            TextMesh text = textGo.AddComponent<TextMesh>();
            // Without a usable font the text object is disabled, and no text material is kept.
            Font plateFont = GetPlateFont();
            if (plateFont != null)
            {
                text.font = plateFont;
                text.fontSize = 64;
                text.characterSize = 0.04f;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.color = Color.white;

                MeshRenderer textRenderer = textGo.GetComponent<MeshRenderer>();
                if (textRenderer == null)
                {
                    textRenderer = textGo.AddComponent<MeshRenderer>();
                }

                // A font without a material keeps the TextMesh default renderer material, and
                // _plateTextMaterial stays null so RefreshText skips the atlas step.
                if (plateFont.material != null)
                {
                    textRenderer.sharedMaterial = MovingPlatformPlugin.CreateTextMaterial(plateFont);
                    textRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    textRenderer.receiveShadows = false;
                    created._plateTextMaterial = textRenderer.sharedMaterial;
                }
            }
            else
            {
                textGo.SetActive(false);
            }

            created._plateTextMesh = text;

            Player creationPlayer = Player.m_localPlayer;
            // If the player already stands on the new plate, the latch starts cleared, so they
            // must step off before it will carry them.
            created._hasLeft = creationPlayer == null || !created.IsPlayerStanding(creationPlayer);
            created.RefreshIcon();

            return created;
        }

        /// <summary>現在のパッドのアイコンと文字を板へ反映する。</summary>
        internal void RefreshIcon()
        {
            // Text is refreshed first so it updates even when the icon parts are missing.
            RefreshText();
            if (_iconRenderer == null || _iconFilter == null)
            {
                return;
            }

            PadBehaviour currentPad = CurrentPad;
            Sprite sprite = MovingPlatformPlugin.FindGameIcon(currentPad != null ? currentPad.GetIconName() : string.Empty);
            Texture2D iconTexture = sprite != null ? sprite.texture : null;
            // With no texture the icon is hidden and the layout is computed as icon-less, which
            // lets the text centre itself.
            if (iconTexture == null)
            {
                _iconRenderer.enabled = false;
                UpdatePlateLayout(false);
                return;
            }

            _iconRenderer.enabled = true;

            UpdatePlateLayout(true);

            float size = MovingPlatformPlugin.PlateIconSize != null
                ? MovingPlatformPlugin.PlateIconSize.Value
                : 0.5f;
            // The quad mesh is 0.9 m wide, so a configured 0.5 m gives scale 0.5 / 0.9 ≈ 0.556.
            Vector3 scale = Vector3.one * (size / IconMeshSize);
            if (_iconQuad != null)
            {
                _iconQuad.localScale = scale;
            }

            if (_iconMaterial != null && _iconMaterial.HasProperty("_MainTex"))
            {
                _iconMaterial.SetTexture("_MainTex", iconTexture);
            }

            Rect uv = sprite.textureRect;
            // A sprite with an empty rect uses the whole texture instead.
            if (uv.width <= 0f || uv.height <= 0f)
            {
                uv = new Rect(0f, 0f, iconTexture.width, iconTexture.height);
            }

            // Pixel rect to 0..1 UVs: rect x=64, y=0, w=64, h=64 on a 256×128 texture gives min
            // (0.25, 0) and max (0.5, 0.5).
            Vector2 uvMin = new Vector2(uv.x / iconTexture.width, uv.y / iconTexture.height);
            Vector2 uvMax = new Vector2((uv.x + uv.width) / iconTexture.width, (uv.y + uv.height) / iconTexture.height);
            // The mesh is rewritten only when the UV range changed since the last call.
            if (uvMin == _iconUvMin && uvMax == _iconUvMax)
            {
                return; // 変化なし
            }

            _iconUvMin = uvMin;
            _iconUvMax = uvMax;

            Mesh mesh = _iconFilter.sharedMesh;
            if (mesh == null)
            {
                return;
            }

            // The quad mesh is created per plate in Create and destroyed in OnDestroy, so these
            // UVs affect only this plate.
            mesh.uv = new[]
            {
                new Vector2(uvMin.x, uvMin.y),
                new Vector2(uvMax.x, uvMin.y),
                new Vector2(uvMax.x, uvMax.y),
                new Vector2(uvMin.x, uvMax.y),
            };
        }

        /// <summary>
        /// アイコンと文字の配置、文字サイズを現在のパッドの設定から決める。
        /// </summary>
        private void UpdatePlateLayout(bool hasIcon)
        {
            PadBehaviour currentPad = CurrentPad;
            // Text counts as present only for a current pad with a non-empty string.
            bool hasText = currentPad != null && !string.IsNullOrEmpty(currentPad.GetPlateText());

            // Z が 0 (未設定) のときは、アイコンと文字が重ならない既定位置を使う。
            float iconX = currentPad != null ? currentPad.GetIconX() : float.NaN;
            float iconZ = currentPad != null ? currentPad.GetIconZ() : float.NaN;
            float textX = currentPad != null ? currentPad.GetTextX() : float.NaN;
            float textZ = currentPad != null ? currentPad.GetTextZ() : float.NaN;
            float textSize = currentPad != null ? currentPad.GetTextSize() : float.NaN;

            if (float.IsNaN(iconX))
            {
                iconX = 0f;
            }

            if (float.IsNaN(iconZ) || Mathf.Abs(iconZ) < 0.0001f)
            {
                // Example: a pad with text and icon, both Z unset, puts the icon at z = -0.2 and
                // the text at z = 0.3; with only one of them, it sits at z = 0.
                iconZ = hasText ? -0.2f : 0f;
            }

            if (float.IsNaN(textX))
            {
                textX = 0f;
            }

            if (float.IsNaN(textZ) || Mathf.Abs(textZ) < 0.0001f)
            {
                textZ = hasIcon ? 0.3f : 0f;
            }

            if (float.IsNaN(textSize))
            {
                textSize = 0.04f;
            }

            // Offsets are held within ±0.85 m and text size within 0.02..0.1, whatever the pad
            // stores.
            iconX = Mathf.Clamp(iconX, -0.85f, 0.85f);
            iconZ = Mathf.Clamp(iconZ, -0.85f, 0.85f);
            textX = Mathf.Clamp(textX, -0.85f, 0.85f);
            textZ = Mathf.Clamp(textZ, -0.85f, 0.85f);
            textSize = Mathf.Clamp(textSize, 0.02f, 0.1f);

            if (_iconQuad != null)
            {
                // The base position is stored before being applied so UpdateFacing can rotate it
                // later.
                _iconBaseLocalPosition = new Vector3(iconX, 0.006f, iconZ);
                _iconQuad.localPosition = _iconBaseLocalPosition;
            }

            if (_plateTextMesh != null)
            {
                _textBaseLocalPosition = new Vector3(textX, 0.012f, textZ);
                _plateTextMesh.transform.localPosition = _textBaseLocalPosition;
                _plateTextMesh.characterSize = textSize;
            }
        }

        /// <summary>
        /// Turns the icon and text layout about the plate's vertical axis toward the player's
        /// horizontal direction.
        /// </summary>
        private void UpdateFacing(Player player)
        {
            if (player == null)
            {
                return;
            }

            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            // Skipped when the player is almost straight above the centre, where the direction is
            // too short to give a reliable angle.
            if (toPlayer.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Atan2(x, z) gives the heading from +Z: a player due +X yields 90 degrees.
            float yaw = Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;
            float flippedYaw = yaw + 180f;
            Quaternion worldRotation = Quaternion.Euler(0f, yaw, 0f);
            Quaternion flippedRotation = Quaternion.Euler(0f, flippedYaw, 0f);

            if (_iconQuad != null)
            {
                // The stored offset turns with the heading: base (0, 0.006, -0.2) at yaw 90
                // becomes (-0.2, 0.006, 0).
                _iconQuad.localPosition = worldRotation * _iconBaseLocalPosition;
                _iconQuad.localRotation = flippedRotation;
            }

            if (_plateTextMesh != null)
            {
                _plateTextMesh.transform.localPosition = worldRotation * _textBaseLocalPosition;
                _plateTextMesh.transform.localRotation = flippedRotation * Quaternion.Euler(90f, 0f, 0f);
            }
        }

        private static Color GetTextColor(PadBehaviour pad)
        {
            string hex = pad != null ? pad.GetTextColorHex() : string.Empty;
            // Whitespace and leading '#' are stripped, then one '#' is added back: " ff8800"
            // parses as "#ff8800".
            hex = (hex ?? string.Empty).Trim().TrimStart('#');
            Color parsed;
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString("#" + hex, out parsed))
            {
                return parsed;
            }

            // Empty or unparseable values give white.
            return Color.white;
        }

        private void RefreshText()
        {
            if (_plateTextMesh == null)
            {
                return;
            }

            PadBehaviour currentPad = CurrentPad;
            string text = currentPad != null ? currentPad.GetPlateText() : string.Empty;

            _plateTextMesh.text = string.Empty;
            _plateTextMesh.color = GetTextColor(currentPad);
            _plateTextMesh.text = text ?? string.Empty;

            // Requested after the text is set so the font has glyphs for it before the atlas is
            // fetched.
            if (_plateTextMesh.font != null && !string.IsNullOrEmpty(text))
            {
                // 使用文字をフォントのテクスチャへ要求する。
                _plateTextMesh.font.RequestCharactersInTexture(text, _plateTextMesh.fontSize);
            }

            if (_plateTextMaterial != null && _plateTextMesh.font != null && _plateTextMesh.font.material != null)
            {
                // The material is pointed at whatever GetTextAtlas returns for the font's current
                // texture; a null result leaves it unchanged.
                Texture2D atlas = MovingPlatformPlugin.GetTextAtlas(_plateTextMesh.font.material.mainTexture);
                if (atlas != null)
                {
                    _plateTextMaterial.mainTexture = atlas;
                    if (_plateTextMaterial.HasProperty("_MainTex"))
                    {
                        _plateTextMaterial.SetTexture("_MainTex", atlas);
                    }
                }
            }

            // The label is hidden whenever the pad has no text.
            _plateTextMesh.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        private static Font GetPlateFont()
        {
            string language = Lang.CurrentLanguage;
            if (_plateFontResolved && string.Equals(_plateFontLanguage, language, StringComparison.Ordinal))
            {
                return _plateFont;
            }

            // The language is marked resolved before lookup, so a failed search is cached as null
            // and not retried until the language changes.
            _plateFontResolved = true;
            _plateFontLanguage = language;
            _plateFont = null;
            try
            {
                _plateFont = Font.CreateDynamicFontFromOSFont(Lang.FontCandidates(), 64);
            }
            catch (Exception)
            {
                // OS にフォントが無い場合でもクラッシュはさせない。
            }

            if (_plateFont == null)
            {
                // 現在の言語に必要な文字を含む既存フォントを最終手段として使う。
                char sample = Lang.SampleCharacter();
                // Fallback takes the first loaded font that contains the language's sample
                // character.
                foreach (Font candidate in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (candidate != null && candidate.HasCharacter(sample))
                    {
                        _plateFont = candidate;
                        break;
                    }
                }
            }

            return _plateFont;
        }

        public string GetHoverName()
        {
            return string.Empty;
        }

        /// <summary>パッド設定を開く操作の案内を返す。</summary>
        public string GetHoverText()
        {
            return "[<color=yellow>E</color>] " + Lang.T("hover_set");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only a press with a current pad opens the editor.
            if (hold || CurrentPad == null)
            {
                return false;
            }

            PadEditPanel.Open(CurrentPad);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>すべての板のアイコンを更新する。</summary>
        internal static void RefreshAllIcons()
        {
            // Null entries in the registry are skipped.
            foreach (PlateBehaviour plate in PadRegistry.AllPlates)
            {
                if (plate != null)
                {
                    plate.RefreshIcon();
                }
            }
        }

        private void Update()
        {
            // Before the world is ready an idle plate does nothing, but a plate with a rider keeps
            // running so the ride can finish or be released.
            if (!MovingPlatformPlugin.WorldReady && _rider == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!_facingFrozen)
            {
                UpdateFacing(player);
            }

            // A dead or missing player resets both timers and releases the rider; only a
            // travelling plate is destroyed, a docked one stays.
            bool alive = player != null && !player.IsDead();
            if (!alive)
            {
                _boardTimer = 0f;
                _awaySince = 0f;
                if (_rider != null)
                {
                    // 消す前に必ず乗客を解放する。残すと親子付けごと道連れにする
                    EndRide();
                }

                if (_moving)
                {
                    DestroySelf();
                }

                return;
            }

            // プレイヤーの足元が板の周辺にあるか
            bool presence = IsPlayerInPresence(player);

            // While travelling, the plate is removed if it has no rider or the rider moved out of
            // bounds; otherwise it advances one step.
            if (_moving)
            {
                if (_rider == null)
                {
                    DestroySelf();
                    return;
                }

                if (HasRiderLeft())
                {
                    // 降りたら乗客を解放して板を消す。
                    EndRide();
                    DestroySelf();
                    return;
                }

                TickPath();
                return;
            }

            // The latch is set only after the player stays out of the zone for ArmDelay: leaving
            // at t = 10.0 arms it at 10.25, but returning at 10.2 resets the timer.
            if (!presence)
            {
                _facingFrozen = false;
                _boardTimer = 0f;
                if (!_hasLeft)
                {
                    if (_awaySince <= 0f)
                    {
                        _awaySince = Time.time;
                    }

                    if (Time.time - _awaySince >= ArmDelay)
                    {
                        _hasLeft = true;
                        _awaySince = 0f;
                    }
                }
            }
            else
            {
                _awaySince = 0f;

                bool standing = IsPlayerStanding(player);
                if (standing)
                {
                    _facingFrozen = true;
                }

                // Boarding needs the latch set and the player standing on the plate continuously;
                // any frame not standing resets the timer to 0.
                if (_hasLeft && standing)
                {
                    _boardTimer += Time.deltaTime;
                    if (_boardTimer >= MovingPlatformPlugin.BoardDelay.Value)
                    {
                        _boardTimer = 0f;
                        _hasLeft = false;
                        StartRide(player);
                        StartMove();
                        // StartMove leaves _moving false when either pad is missing, so the
                        // just-started ride is undone.
                        if (!_moving)
                        {
                            // 相手のパッドがなく出発しなかったので、乗客をすぐ解放する。
                            EndRide();
                        }

                        // Returning here skips TryAppear on the boarding frame.
                        return;
                    }
                }
                else
                {
                    _boardTimer = 0f;
                }
            }

            if (_rider == null)
            {
                TryAppear(player);
            }
        }

        /// <summary>プレイヤーの足元が板の周辺にあるか。</summary>
        private bool IsPlayerInPresence(Player player)
        {
            if (player == null)
            {
                return false;
            }

            // Feet are measured in plate space, so the zone is a cylinder of radius 1.29 m from
            // 0.6 m below to 1.6 m above the plate.
            Vector3 local = transform.InverseTransformPoint(PlayerUtil.GetFootPosition(player));
            float horizontal = Mathf.Sqrt(local.x * local.x + local.z * local.z);

            float margin = 1.29f;
            return horizontal <= margin
                   && local.y >= -PresenceBelow
                   && local.y <= PresenceAbove;
        }

        /// <summary>プレイヤーに近いパッドへ板を移す。</summary>
        private void TryAppear(Player player)
        {
            // Both pads are required; with one missing there is nowhere to relocate.
            if (player == null || _pads[0] == null || _pads[1] == null)
            {
                return;
            }

            if (Time.time < _nextCallCheck)
            {
                return;
            }

            _nextCallCheck = Time.time + CallInterval;

            float radius = MovingPlatformPlugin.CallRadius != null ? MovingPlatformPlugin.CallRadius.Value : 3f;
            float radiusSq = radius * radius;
            Vector3 foot = PlayerUtil.GetFootPosition(player);
            int nearest = NearestPadIndex(foot, radiusSq);

            // No pad within the radius, or the nearest is already the current one, leaves the
            // plate in place.
            if (nearest < 0 || nearest == _current)
            {
                return;
            }

            // 現在のパッドより十分近いときだけ移す。
            float nearestDistance = Vector3.Distance(foot, _pads[nearest].GetDeckPoint());
            float currentDistance = _pads[_current] != null
                ? Vector3.Distance(foot, _pads[_current].GetDeckPoint())
                : float.MaxValue;
            // Example: current pad 2.0 m away and other pad 1.7 m gives 0.3 < 0.5, so the plate
            // stays; at 1.2 m it moves.
            if (currentDistance - nearestDistance < RelocateHysteresis)
            {
                return;
            }

            _current = nearest;
            // The move is instant, followed by a refresh so the plate shows the new pad's icon and
            // text.
            transform.position = GetDockPosition(nearest);
            RefreshIcon();
        }

        /// <summary>
        /// 半径内で最も近いパッドのインデックスを返す。無ければ -1。
        /// </summary>
        private int NearestPadIndex(Vector3 foot, float radiusSqr)
        {
            // Starting best at the squared radius drops pads beyond it; a pad exactly at the
            // radius still counts.
            float best = radiusSqr;
            int result = -1;
            for (int i = 0; i < 2; i++)
            {
                if (_pads[i] == null)
                {
                    continue;
                }

                float distance = (foot - _pads[i].GetDeckPoint()).sqrMagnitude;
                // Equal distances let slot 1 replace slot 0.
                if (distance > best)
                {
                    continue;
                }

                best = distance;
                result = i;
            }

            return result;
        }

        // 半径内にパッドが無ければ 0 を返す。
        private int NearestPadIndex(Vector3 foot)
        {
            // Used at creation; the default radius is 3 m when no setting exists.
            float radius = MovingPlatformPlugin.CallRadius != null ? MovingPlatformPlugin.CallRadius.Value : 3f;
            int nearest = NearestPadIndex(foot, radius * radius);
            return nearest >= 0 ? nearest : 0;
        }

        /// <summary>
        /// 出発パッドから立ち上がり、到着パッドの上空を経て下りる経路を作る。
        /// </summary>
        private void StartMove()
        {
            // A second call during travel keeps the current path.
            if (_moving)
            {
                return;
            }

            PadBehaviour from = _pads[_current];
            PadBehaviour to = _pads[1 - _current];
            if (from == null || to == null)
            {
                return; // つないでいるパッドが消えている
            }

            Vector3 fromDock = GetDockPosition(_current);
            Vector3 toDock = GetDockPosition(1 - _current);
            float fromStep = from.GetStep();
            float toStep = to.GetStep();
            // Each pad shifts its dock vertically by its own sign and step; with sign 1, step 3,
            // and docks at heights 10 and 20, the path is 13 over the start pad, 23 over the
            // target pad, then 20.
            Vector3 up = fromDock + Vector3.up * (from.LaunchSign * fromStep);
            Vector3 down = toDock + Vector3.up * (to.LaunchSign * toStep);

            _path.Clear();
            _path.Add(up);
            _path.Add(down);
            _path.Add(toDock);
            _pathIndex = 0;
            _moving = true;
        }

        private static float GetMoveSpeed()
        {
            float multiplier = MovingPlatformPlugin.SprintMultiplier != null
                ? MovingPlatformPlugin.SprintMultiplier.Value
                : 1f;
            // Base 4 m/s unless the multiplier exceeds 1.001 and Shift is held: multiplier 2 gives
            // 8 m/s.
            if (multiplier <= 1.001f || !IsSprintHeld())
            {
                return MoveSpeed;
            }

            return MoveSpeed * multiplier;
        }

        private static bool IsSprintHeld()
        {
            // Reads the Input System keyboard; with no keyboard, sprint is never held.
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            return keyboard != null
                   && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        }

        /// <summary>
        /// 乗客が板から離れたか。
        /// </summary>
        private bool HasRiderLeft()
        {
            if (_rider == null)
            {
                return false;
            }

            Vector3 foot = PlayerUtil.GetFootPosition(_rider);
            Vector3 local = transform.InverseTransformPoint(foot);
            float horizontal = Mathf.Sqrt(local.x * local.x + local.z * local.z);
            // These bounds (1.4 m sideways, 1.2 m below, 2.5 m above) are wider than the presence
            // zone, so small shifts during a ride do not end it.
            return horizontal > 1.4f || local.y < -1.2f || local.y > 2.5f;
        }

        private void DestroySelf()
        {
            // State is cleared first because Destroy takes effect only at the end of the frame,
            // and later code in the same frame must see the plate as stopped.
            _moving = false;
            _path.Clear();
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The rider is released first so the parented player is not destroyed along with the
            // plate.
            EndRide();
            if (_plateMaterial != null)
            {
                MovingPlatformPlugin.DestroyMaterial(_plateMaterial);
                _plateMaterial = null;
            }

            if (_iconMaterial != null)
            {
                MovingPlatformPlugin.DestroyMaterial(_iconMaterial);
                _iconMaterial = null;
            }

            // アイコンのクワッドは板ごとに作るので、ここで解放する。
            if (_iconFilter != null && _iconFilter.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(_iconFilter.sharedMesh);
            }

            if (_plateTextMaterial != null)
            {
                MovingPlatformPlugin.DestroyMaterial(_plateTextMaterial);
                _plateTextMaterial = null;
            }
        }

        private void TickPath()
        {
            // An out-of-range index stops travel and releases the rider without swapping pads.
            if (_pathIndex < 0 || _pathIndex >= _path.Count)
            {
                _moving = false;
                _path.Clear();
                EndRide();
                return;
            }

            // 現在の区間だけを進める。
            Vector3 target = _path[_pathIndex];
            // MoveTowards never overshoots; at 4 m/s and 60 fps each step is about 0.067 m.
            transform.position = Vector3.MoveTowards(transform.position, target, GetMoveSpeed() * Time.deltaTime);

            // Within 0.02 m the point counts as reached, then the plate snaps exactly onto it.
            if ((transform.position - target).sqrMagnitude > ArriveDistance * ArriveDistance)
            {
                return; // まだ区間の途中
            }

            transform.position = target;
            _pathIndex++;

            if (_pathIndex < _path.Count)
            {
                return; // 次の区間へ
            }

            // 到着
            _moving = false;
            _path.Clear();
            // Arrival swaps the current end, re-docks exactly and refreshes the icon before
            // releasing the rider.
            _current = 1 - _current;
            transform.position = GetDockPosition(_current);
            RefreshIcon();
            EndRide();

            // Clearing the latch means a rider still standing on arrival is not carried straight
            // back; they must step away for ArmDelay first.
            _hasLeft = false;
            _boardTimer = 0f;
            _awaySince = 0f;
        }

        /// <summary>
        /// パッド上面から板の高さだけ上げた停止位置を返す。
        /// </summary>
        private Vector3 GetDockPosition(int index)
        {
            PadBehaviour pad = _pads[index];
            if (pad == null)
            {
                // パッドが無いときは動かさない。
                return transform.position;
            }

            // The plate rests 0.0793 - 0.01 = 0.0693 m above the deck point: a deck at y = 5 gives
            // y = 5.0693.
            return pad.GetDeckPoint() + Vector3.up * (PlateLift - DockSink);
        }

        // ---- 乗車 ----

        private void StartRide(Player player)
        {
            _rider = player;
            _facingFrozen = true;

            // Interpolation is switched off while parented, and the old value is saved for
            // EndRide.
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                _riderInterpolation = rb.interpolation;
                rb.interpolation = RigidbodyInterpolation.None;
            }

            // World position is kept on parenting, so the player stays put and then moves with the
            // plate.
            player.transform.SetParent(transform, true);
        }

        private void EndRide()
        {
            if (_rider == null)
            {
                return;
            }

            // _rider is cleared before unparenting, so repeated calls such as the one in OnDestroy
            // return early.
            Player rider = _rider;
            _rider = null;

            // The player is unparented only if the plate is still its parent.
            if (rider.transform.parent == transform)
            {
                rider.transform.SetParent(null, true);
            }

            Rigidbody rb = rider.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.interpolation = _riderInterpolation;
            }
        }

        // ---- 立っているかの判定 ----

        /// <summary>足元直下に板のコライダーがあるかで判定する。</summary>
        private bool IsPlayerStanding(Player player)
        {
            Vector3 foot = PlayerUtil.GetFootPosition(player);
            // The ray starts 0.15 m above the feet and runs 0.9 m, reaching 0.75 m below them on
            // all layers, ignoring triggers.
            Vector3 start = foot + Vector3.up * 0.15f;

            // 足元から少し下に板のコライダーがあれば立っている。
            if (!Physics.Raycast(start, Vector3.down, out RaycastHit hit, 0.9f, ~0, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // The first hit must belong to the plate and lie within 0.45 m of foot height; any
            // other object in between means not standing.
            return hit.collider != null
                   && hit.collider.transform.IsChildOf(transform)
                   && Mathf.Abs(hit.point.y - foot.y) <= 0.45f;
        }
    }
}
