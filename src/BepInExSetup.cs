using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ShadowsOfMidgard
{
    // =========================================================
    // UI
    // =========================================================

    public class NoiseMeter : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private Image background;
        private Image fill;
        private RectTransform rect;
        private RectTransform fillRect;

        private float smoothNoise;

        private const float barWidth = 60f;
        private const float barHeight = 8f;

        /// <summary>
        /// Parents the meter to the shared overlay canvas, so StealthUIRoot.Instance must already
        /// exist; calling this before StealthUIRoot.Awake throws on the null Instance.
        /// </summary>
        public static NoiseMeter Create()
        {
            GameObject meterObj = new GameObject("NoiseMeter");
            meterObj.transform.SetParent(StealthUIRoot.Instance.canvas.transform, false);

            NoiseMeter meter = meterObj.AddComponent<NoiseMeter>();
            meter.Build();

            return meter;
        }

        /// <summary>
        /// Builds the dark backing bar on this object and a child fill image that grows from the
        /// left edge; only the backing takes raycasts, so dragging works anywhere on the bar.
        /// </summary>
        private void Build()
        {
            background = gameObject.AddComponent<Image>();
            background.color = new Color(0.1f, 0.1f, 0.1f, 0.7f);
            background.raycastTarget = true;

            rect = background.rectTransform;
            rect.sizeDelta = new Vector2(barWidth, barHeight);
            rect.anchoredPosition = new Vector2(
                ShadowsOfMidgardConfig.UI_NoisePosX.Value,
                ShadowsOfMidgardConfig.UI_NoisePosY.Value
            );

            GameObject fillObj = new GameObject("NoiseFill");
            fillObj.transform.SetParent(transform, false);

            fill = fillObj.AddComponent<Image>();
            fill.color = Color.green;
            fill.raycastTarget = false;

            fillRect = fill.rectTransform;
            // Anchoring both x anchors at 0 with a left pivot makes sizeDelta.x the fill's
            // absolute width, measured from the left edge, while the height stretches with the
            // parent.
            fillRect.anchorMin = new Vector2(0f, 0f);
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            // Insets the fill by one pixel on each side so the dark border stays visible; the
            // height delta of -2 keeps the vertical inset, and UpdateNoise subtracts the same 2
            // pixels from barWidth.
            fillRect.offsetMin = new Vector2(1f, 1f);
            fillRect.offsetMax = new Vector2(1f, -1f);
            fillRect.sizeDelta = new Vector2(0f, -2f);
        }

        /// <summary>
        /// Noise is expected in 0..1; values outside that still move the smoothed value but are
        /// clamped for the bar width, and above 1 the last colour segment extrapolates past red
        /// before Color.Lerp clamps it.
        /// </summary>
        public void UpdateNoise(float noise)
        {
            // Frame-rate independent easing toward the target: at 60 fps each frame closes about
            // 13% of the gap (8 × 0.0167), so the bar settles in roughly half a second.
            smoothNoise = Mathf.Lerp(smoothNoise, noise, Time.deltaTime * 8f);

            // For example, smoothNoise 0.5 gives 0.5 × 58 = 29 pixels of fill.
            float width = Mathf.Clamp01(smoothNoise) * (barWidth - 2f);
            fillRect.sizeDelta = new Vector2(width, -2f);

            // Three colour bands: green to yellow below 0.33, yellow to orange up to 0.66, orange
            // to red above. Each divisor is that band's width, so t runs from 0 to 1 inside its
            // band.
            if (smoothNoise < 0.33f)
            {
                fill.color = Color.Lerp(Color.green, Color.yellow, smoothNoise / 0.33f);
            }
            else if (smoothNoise < 0.66f)
            {
                fill.color = Color.Lerp(Color.yellow, new Color(1f, 0.5f, 0f), (smoothNoise - 0.33f) / 0.33f);
            }
            else
            {
                fill.color = Color.Lerp(new Color(1f, 0.5f, 0f), Color.red, (smoothNoise - 0.66f) / 0.34f);
            }
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            rect.anchoredPosition += eventData.delta;
        }

        /// <summary>
        /// Both axes live in the same config file, so a single Save call persists X and Y together.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            ShadowsOfMidgardConfig.UI_NoisePosX.Value = rect.anchoredPosition.x;
            ShadowsOfMidgardConfig.UI_NoisePosY.Value = rect.anchoredPosition.y;
            ShadowsOfMidgardConfig.UI_NoisePosX.ConfigFile.Save();
        }
    }

    public static class SpriteLoader
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static MethodInfo _loadImageMethod;

        /// <summary>
        /// Looks in the memory cache first, then the plugin's Assets folder on disk, then an
        /// embedded resource with the same name. A sprite is cached only after it decodes
        /// successfully, so a failed name is retried on every call.
        /// </summary>
        public static Sprite LoadSprite(string fileName)
        {
            if (Cache.TryGetValue(fileName, out var existing))
                return existing;

            string path = Path.Combine(BepInEx.Paths.PluginPath, "ShadowsOfMidgard", "Assets", fileName);

            if (File.Exists(path))
            {
                try
                {
                    Texture2D tex = DecodePNG(File.ReadAllBytes(path));
                    if (tex != null)
                    {
                        Sprite sprite = Sprite.Create(
                            tex,
                            new Rect(0f, 0f, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f)
                        );

                        Cache[fileName] = sprite;
                        return sprite;
                    }
                    // Reached when the file exists but decoding returned null; execution falls
                    // through to the embedded copy.
                    Debug.LogWarning($"SpriteLoader: Failed to decode PNG from disk: {fileName} - will attempt embedded resource.");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"SpriteLoader: Error reading disk file {path}: {ex}");
                }
            }

            // Fallback: attempt to load embedded resource with same filename
            byte[] embedded = GetEmbeddedResourceBytes(fileName);
            if (embedded != null)
            {
                Texture2D tex = DecodePNG(embedded);
                if (tex == null)
                {
                    Debug.LogError($"SpriteLoader: Failed to decode embedded PNG: {fileName}");
                    return null;
                }

                // Attempt to cache to disk for next time (best-effort)
                try
                {
                    // Writes the raw embedded bytes out so the next session finds the file on
                    // disk; failure only logs, and the sprite is still returned.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, embedded);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"SpriteLoader: Could not write embedded asset to disk {path}: {ex}");
                }

                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f)
                );

                Cache[fileName] = sprite;
                return sprite;
            }

            Debug.LogError($"SpriteLoader: File not found and embedded resource missing: {path}");
            return null;
        }

        /// <summary>
        /// Shares the cache with LoadSprite, keyed by the bare name, so a sprite loaded through
        /// either method is returned by both.
        /// </summary>
        public static Sprite LoadEmbeddedPNG(string resourceName)
        {
            if (Cache.TryGetValue(resourceName, out var existing))
                return existing;

            byte[] bytes = GetEmbeddedResourceBytes(resourceName);
            if (bytes == null)
            {
                Debug.LogError($"SpriteLoader: Embedded resource not found: {resourceName}");
                return null;
            }

            Texture2D tex = DecodePNG(bytes);
            if (tex == null)
            {
                Debug.LogError($"SpriteLoader: Failed to decode embedded PNG: {resourceName}");
                return null;
            }

            Sprite sp = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f)
            );

            Cache[resourceName] = sp;
            return sp;
        }

        /// <summary>
        /// Tries the exact manifest name first, then the first resource whose name ends with the
        /// given name, ignoring case. This lets a short name like "eye.png" match a
        /// namespace-prefixed resource name. Any read error logs and returns null.
        /// </summary>
        private static byte[] GetEmbeddedResourceBytes(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();

            try
            {
                using (var s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null)
                    {
                        foreach (var n in asm.GetManifestResourceNames())
                        {
                            if (n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                            {
                                using (var s2 = asm.GetManifestResourceStream(n))
                                {
                                    if (s2 == null)
                                        return null;
                                    using (var ms = new MemoryStream())
                                    {
                                        s2.CopyTo(ms);
                                        return ms.ToArray();
                                    }
                                }
                            }
                        }
                        return null;
                    }

                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"SpriteLoader: Error reading embedded resource {resourceName}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// ImageConversion.LoadImage is found by reflection and cached. The three-argument overload
        /// (markNonReadable = false) is preferred, and the two-argument one is the fallback.
        /// </summary>
        private static Texture2D DecodePNG(byte[] data)
        {
            try
            {
                if (_loadImageMethod == null)
                {
                    // Cache reflection lookup of ImageConversion.LoadImage when needed
                    var icType = typeof(UnityEngine.Texture2D).Assembly.GetType("UnityEngine.ImageConversion");
                    if (icType != null)
                    {
                        _loadImageMethod =
                            icType.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                            ?? icType.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    }
                }

                if (_loadImageMethod == null)
                {
                    Debug.LogError("SpriteLoader: ImageConversion.LoadImage method not found via reflection.");
                    return null;
                }

                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the PNG's
                // real dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var parameters = _loadImageMethod.GetParameters().Length == 3
                    ? new object[] { tex, data, false }
                    : new object[] { tex, data };
                // Data that does not decode returns null, as an exception does, so the caller
                // can fall back to the embedded copy.
                if (!(bool)_loadImageMethod.Invoke(null, parameters))
                    return null;
                return tex;
            }
            catch (Exception ex)
            {
                Debug.LogError($"SpriteLoader: PNG decode failed: {ex}");
                return null;
            }
        }
    }

    public class StealthGem : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private Image gem;
        private RectTransform rect;
        private float pulseTimer;

        private static Sprite _eyeSprite;

        public static StealthGem Create()
        {
            GameObject obj = new GameObject("StealthGem");
            obj.transform.SetParent(StealthUIRoot.Instance.canvas.transform, false);

            StealthGem gem = obj.AddComponent<StealthGem>();
            gem.Build();
            return gem;
        }

        private void Build()
        {
            LoadSprites();

            gem = gameObject.AddComponent<Image>();
            rect = gem.rectTransform;

            gem.sprite = _eyeSprite;
            gem.color = Color.white;
            gem.raycastTarget = true;

            rect.sizeDelta = new Vector2(40f, 40f);

            rect.anchoredPosition = new Vector2(
                ShadowsOfMidgardConfig.UI_EyePosX.Value,
                ShadowsOfMidgardConfig.UI_EyePosY.Value
            );
        }

        /// <summary>
        /// The sprite is static, so it loads once and all gem instances share it. Embedded is tried
        /// before disk here, the reverse of LoadSprite's order. A failure leaves the Image without
        /// a sprite and retries on the next Build.
        /// </summary>
        private void LoadSprites()
        {
            if (_eyeSprite == null)
            {
                _eyeSprite = SpriteLoader.LoadEmbeddedPNG("eye.png");
                if (_eyeSprite == null)
                {
                    _eyeSprite = SpriteLoader.LoadSprite("eye.png");
                }

                if (_eyeSprite == null)
                {
                    Debug.LogError("StealthGem: eye.png failed to load (embedded and disk lookup failed)!");
                }
            }
        }

        /// <summary>
        /// Starts fully visible, so the eye shrinks toward the real value instead of growing from
        /// nothing on the first frame.
        /// </summary>
        private float _smoothVis = 1f;

        public void UpdateGem(float visibility, VanillaAlertness state)
        {
            // Scale reflects visibility (larger when player is exposed)
            // Engaged state: always pulse regardless of visibility
            if (state != VanillaAlertness.Engaged)
            {
                // Smoothing is frozen while Engaged, so leaving that state resumes from the last
                // non-engaged value.
                _smoothVis = Mathf.Lerp(_smoothVis, visibility, Time.deltaTime * 8f);
                // Dividing by 2 maps visibility 0..1 onto only the lower half of the 0.5 to 1.4
                // range. For example, vis 1 gives t 0.5 and a scale of 0.95; vis 0 gives 0.5.
                float scale = Mathf.Lerp(0.5f, 1.4f, _smoothVis / 2f);
                rect.localScale = new Vector3(scale, scale, 1f);
            }

            switch (state)
            {
                case VanillaAlertness.Unaware:
                    gem.color = Color.blue;
                    break;

                case VanillaAlertness.Suspicious:
                    gem.color = Color.yellow;
                    break;

                case VanillaAlertness.Alerted:
                    gem.color = Color.red;
                    break;

                case VanillaAlertness.Engaged:
                    gem.color = Color.red;
                    Pulse();
                    break;
            }
        }

        private void Pulse()
        {
            pulseTimer += Time.deltaTime * 6f;

            // Sine is remapped from −1..1 to 0..1. With a rate of 6 radians per second, one pulse
            // lasts about 1.05 s (2π / 6), and the scale swings between 1.0 and 1.3.
            float t = (Mathf.Sin(pulseTimer) + 1f) * 0.5f;
            float scale = Mathf.Lerp(1f, 1.3f, t);

            rect.localScale = new Vector3(scale, scale, 1f);
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            rect.anchoredPosition += eventData.delta;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            ShadowsOfMidgardConfig.UI_EyePosX.Value = rect.anchoredPosition.x;
            ShadowsOfMidgardConfig.UI_EyePosY.Value = rect.anchoredPosition.y;
            ShadowsOfMidgardConfig.UI_EyePosX.ConfigFile.Save();
        }
    }

    public class StealthUIController : MonoBehaviour
    {
        public static StealthUIController Instance { get; private set; }

        private StealthGem _gem;
        private NoiseMeter _noiseMeter;
        private bool _initialized;

        public static void Init()
        {
            if (Instance != null)
                return;

            GameObject obj = new GameObject("StealthUIController");
            DontDestroyOnLoad(obj);

            Instance = obj.AddComponent<StealthUIController>();
        }

        /// <summary>
        /// The widgets are created lazily on the first frame that DebugVision is on and a local
        /// player exists. After that they are only shown or hidden, never rebuilt.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (!p)
                return;

            if (!ShadowsOfMidgardConfig.DebugVision.Value)
            {
                if (_initialized)
                {
                    if (_gem != null)
                        _gem.SetVisible(false);

                    if (_noiseMeter != null)
                        _noiseMeter.SetVisible(false);
                }
                return;
            }

            if (!_initialized)
            {
                _gem = StealthGem.Create();
                _noiseMeter = NoiseMeter.Create();
                _initialized = true;
            }

            // SetActive is called every frame while enabled; this is harmless when the object is
            // already active.
            _gem.SetVisible(true);
            _noiseMeter.SetVisible(true);

            float visibility = VisibilitySystem.GetVisibility(p);
            float noise = NoiseSystem.GetNoise(p);

            VanillaAlertness state = GetHighestAlertness();

            _gem.UpdateGem(visibility, state);
            _noiseMeter.UpdateNoise(noise);
        }

        /// <summary>
        /// Relies on the VanillaAlertness enum values being ordered from least to most alert. The
        /// highest state across all tracked enemies drives the eye colour, and Unaware is returned
        /// when nothing is tracked.
        /// </summary>
        private VanillaAlertness GetHighestAlertness()
        {
            VanillaAlertness highest = VanillaAlertness.Unaware;

            foreach (var kvp in AwarenessSystem.GetAllData())
            {
                var data = kvp.Value;
                if (data == null)
                    continue;
                
                if (data.CurrentState > highest)
                    highest = data.CurrentState;
            }

            return highest;
        }

        public void OnAwarenessUpdated(Character enemy, AwarenessData data, VanillaAlertness state)
        {
        }
    }

    // =========================================================
    // UI
    // =========================================================

    public class StealthUIRoot : MonoBehaviour
    {
        public static StealthUIRoot Instance;

        public Canvas canvas;

        /// <summary>
        /// Only the first root survives; a duplicate destroys its own GameObject. That destroy is
        /// deferred until end of frame.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws this overlay above other screen-space canvases.
            canvas.sortingOrder = 9999;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Positions and sizes are in 1920×1080 reference units, so saved drag positions scale
            // with the resolution.
            scaler.referenceResolution = new Vector2(1920, 1080);

            if (!gameObject.TryGetComponent<GraphicRaycaster>(out _))
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // Drag handlers need an EventSystem and a raycaster. One is created only if the scene
            // has none, and it persists across scene loads alongside the canvas.
            if (FindAnyObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
                DontDestroyOnLoad(es);
            }

            // The controller is started from Awake, so creating the root is enough to bring up the
            // whole UI.
            StealthUIController.Init();
        }

        public static void Init()
        {
            if (Instance != null)
                return;

            GameObject go = new GameObject("StealthUIRoot");
            go.AddComponent<StealthUIRoot>();
        }
    }

    // =========================================================
    // STEALTH TYPES
    // =========================================================

    public class AwarenessData
    {
        // --- Vanilla data ---
        public float DetectionLevel;
        public Vector3 LastKnownPosition = Vector3.zero;
        public float TimeSinceSeen;
        public VanillaAlertness CurrentState;

        // --- Enemy AI Brain data ---
        public AIBehaviorAction CurrentAction;
        public float DesiredSpeed;
        public Vector3 DesiredDirection = Vector3.zero;
        public bool ShouldRun;
        public int NearbyAlliesCount;
        public float TimeUntilNextAllyCall;
        public bool IsPartOfGroup;

        // --- Integration data ---
        public TargetPriority TargetPriority;
        /// <summary>
        /// MaxValue means no distance has been measured yet.
        /// </summary>
        public float TargetDistance = float.MaxValue;
        public float PlayerHealthPercent = 1f;
        public float SelfHealthPercent = 1f;
        public float AggressionLevel = 0.5f;

        // --- Fleeing data ---
        public FleeReason CurrentFleeReason;
        public Vector3 FleeDirection = Vector3.zero;
        public float FleeStartHealth = 1f;

        // --- Debug data ---
        public float TimeInCurrentState;
        public float TimeInCurrentAction;
        public float TimeSpentFleeing;
        public string LastDecisionReason = "";
        public float LastConfidence = 0f;
    }

    public class StealthDecision
    {
        // --- Vanilla data ---
        public bool CanSense;
        public bool CanSee;
        public bool CanHear;
        public float SensingConfidence;
        public VanillaAlertness State;

        // --- Enemy AI Brain data ---
        public AIBehaviorAction RecommendedAction;
        public MovementDirective Movement;
        public Vector3? SearchTarget;
        public float SearchRadius;
        public bool ShouldSearch;
        public bool ShouldGiveUp;

        // --- Integration data ---
        public TargetPriority TargetPriority;
        public CombatDirective Combat;
        public bool ShouldPursue;

        // --- Fleeing data ---
        public FleeDirective Flee;
        public float FleeConfidence;

        // --- Group data ---
        public GroupBehavior GroupBehavior;
        public float Confidence;

        // --- Debug data ---
        public string DecisionReason;
        public int FrameCounter;
        public StealthDebugData Debug;
        public float DetectionLevel;
    }

    // =========================================================
    // VISIBILITY
    // =========================================================

    public static class VisibilitySystem
    {
        /// <summary>
        /// −1 is a "not yet computed" sentinel. GetMask needs the layer names to exist, so the mask
        /// is resolved lazily on first use rather than in a static initializer.
        /// </summary>
        private static int _vegetationMask = -1;
        private static int VegetationMask
        {
            get
            {
                if (_vegetationMask == -1)
                    _vegetationMask = LayerMask.GetMask("Default", "piece", "piece_nonsolid", "static_solid", "terrain", "vegetation");
                return _vegetationMask;
            }
        }

        /// <summary>
        /// Returns 0..1, where 1 is fully visible. It also returns 1 when the system is disabled or
        /// there is no config or player, so disabling stealth never hides the player.
        /// </summary>
        public static float GetVisibility(Player p)
        {
            var cfg = ShadowsOfMidgardConfig.Active;
            if (!p || cfg == null || !cfg.EnableVisibilitySystem) return 1f;

            // Light, shade, grass and weather are subtracted, and movement and armour are added.
            // Only the final sum is clamped, so the intermediate value can go below 0 or above 1.
            float vis = LightExposure(p, cfg);
            vis -= ShadowBonus(p, cfg);
            vis -= GrassBonus(p, cfg);
            vis -= WeatherReduction(cfg);
            vis += MovementPenalty(p, cfg);
            vis += ArmorVisibility(p, cfg);

            vis = Mathf.Clamp01(vis);

            // The debug line calls each helper a second time and leaves out grass and movement, so
            // its numbers may not add up to vis.
            if (ShadowsOfMidgardConfig.DebugVision.Value)
                Debug.Log($"[Visibility] {p.name}: vis={vis:F2} " +
                          $"(light={LightExposure(p,cfg):F2} shadow={ShadowBonus(p,cfg):F2} " +
                          $"weather={WeatherReduction(cfg):F2} armor={ArmorVisibility(p,cfg):F2})");

            return vis;
        }

        private static float LightExposure(Player p, StealthConfigModel cfg)
        {
            // Falls back to 0.5 when there is no sun. For example, with LightPenalty 0.6 the
            // result is 0.15 + 0.6 × 0.5 = 0.45.
            float intensity = RenderSettings.sun != null ? RenderSettings.sun.intensity : 0.5f;

            // Base visibility plus the configured light penalty scaled by sun intensity
            float baseVis = 0.15f;

            return Mathf.Clamp01(baseVis + cfg.LightPenalty * Mathf.Clamp01(intensity));
        }

        private static float ShadowBonus(Player p, StealthConfigModel cfg)
        {
            if (RenderSettings.sun == null) return 0f;

            // The ray starts at head height, about 1.5 m up, and casts toward the sun. Any hit
            // within 20 m counts as shade.
            Vector3 pos = p.transform.position + Vector3.up * 1.5f;
            Vector3 dir = -RenderSettings.sun.transform.forward;

            float dist = 20f;
            bool blocked = Physics.Raycast(pos, dir, dist, VegetationMask);

            if (!blocked) return 0f;

            return cfg.ShadowBonus;
        }

        private static float GrassBonus(Player p, StealthConfigModel cfg)
        {
            // Matches by collider name only, within a 1 m radius, and stops at the first hit. The
            // bonus is therefore all-or-nothing.
            Collider[] cols = Physics.OverlapSphere(p.transform.position, 1f, VegetationMask);
            foreach (var c in cols)
            {
                if (c.name.ToLowerInvariant().Contains("grass"))
                    return cfg.GrassBonus;
            }
            return 0f;
        }

        private static float MovementPenalty(Player p, StealthConfigModel cfg)
        {
            float speed = p.GetVelocity().magnitude;
            // Full penalty is reached at 7 m/s and above; for example, 3.5 m/s gives half the
            // penalty.
            return Mathf.Clamp01(speed / 7f) * cfg.MovementPenalty;
        }

        private static float ArmorVisibility(Player p, StealthConfigModel cfg)
        {
            return ArmorUtils.GetTotalStealthPenalty(p) * cfg.ArmorVisibility;
        }

        private static float WeatherReduction(StealthConfigModel cfg)
        {
            float reduction = 0f;

            if (EnvironmentUtils.IsRaining() || EnvironmentUtils.IsSnowing())
                reduction += cfg.WeatherVisReduction;

            // Mist adds the fog reduction once, and measured fog density adds it again scaled by
            // density, so misty fog can stack before the clamp.
            if (EnvironmentUtils.IsMisty())
                reduction += cfg.FogVisReduction;

            float fog = EnvironmentUtils.GetFogDensity();
            if (fog > 0.01f)
                reduction += fog * cfg.FogVisReduction;

            return Mathf.Clamp01(reduction);
        }
    }

    public static class EnvironmentUtils
    {
        public static float GetFogDensity()
        {
            return Mathf.Clamp01(RenderSettings.fogDensity);
        }

        public static bool IsRaining()
        {
            // The environment name is matched by substring and lowercased. A missing EnvMan or
            // environment yields an empty string, which matches nothing.
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name.ToLowerInvariant() ?? "";
            return env.Contains("rain");
        }

        public static bool IsSnowing()
        {
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name.ToLowerInvariant() ?? "";
            return env.Contains("snow");
        }

        public static bool IsMisty()
        {
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name.ToLowerInvariant() ?? "";
            return env.Contains("mist");
        }

        public static float GetAmbientLight()
        {
            return Mathf.Clamp(RenderSettings.ambientIntensity, 0f, 2f);
        }
    }

    public static class RaycastUtils
    {
        private static int _terrainMask = -1;
        private static int TerrainMask
        {
            get
            {
                if (_terrainMask == -1)
                    _terrainMask = LayerMask.GetMask("Default", "terrain", "piece", "piece_nonsolid", "vegetation");
                return _terrainMask;
            }
        }

        public static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            // Only the first hit is tested. If a character is nearer than a wall, the wall behind
            // it is never checked, and the target counts as visible.
            bool blocked = Physics.Linecast(from, to, out RaycastHit hit, TerrainMask);
            if (!blocked) return true;

            // Terrain/vegetation only — entity objects (Player, Character) don't occlude
            return hit.collider.GetComponent<Player>() != null
                || hit.collider.GetComponent<Character>() != null;
        }

        public static bool SkyVisible(Vector3 pos)
        {
            return !Physics.Raycast(pos, Vector3.up, 50f, TerrainMask);
        }

        public static float SampleOcclusion(Vector3 pos, float radius = 1.5f)
        {
            int hits = 0;
            int total = 6;

            Vector3[] dirs =
            {
                Vector3.forward,
                Vector3.back,
                Vector3.left,
                Vector3.right,
                (Vector3.forward + Vector3.right).normalized,
                (Vector3.forward - Vector3.right).normalized
            };

            foreach (var d in dirs)
            {
                if (Physics.Raycast(pos, d, radius, TerrainMask))
                    hits++;
            }

            // The six rays cover four cardinal directions and two forward diagonals only, so the
            // result steps in sixths from 0 to 1.
            return hits / (float)total;
        }

        public static bool InTallGrass(Vector3 pos)
        {
            // Starts 0.5 m above the position and sweeps 1 m downward, so the collider underfoot
            // or near the feet is what gets named.
            Ray r = new Ray(pos + Vector3.up * 0.5f, Vector3.down);
            bool hit = Physics.SphereCast(r.origin, 0.5f, r.direction, out RaycastHit info, 1f, TerrainMask);

            if (!hit) return false;

            string n = info.collider.name.ToLowerInvariant();
            return n.Contains("grass") || n.Contains("bush") || n.Contains("plant");
        }
    } // end RaycastUtils
}
