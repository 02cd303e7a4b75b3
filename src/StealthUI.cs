/*
 * Draws a screen-overlay stealth HUD for the local player: an eye icon whose size follows
 * visibility and whose color shows the highest alertness of any tracked enemy, and a bar that
 * shows smoothed noise. StealthUIRoot.Init creates a persistent canvas object, and its Awake sets
 * up the canvas, scaler, raycaster and an EventSystem if none exists, then starts
 * StealthUIController. Each frame the controller reads VisibilitySystem, NoiseSystem and
 * AwarenessSystem, and creates the two widgets the first time DebugVision is on. It hides them
 * while DebugVision is off. Both widgets are parented under StealthUIRoot.Instance.canvas, so the
 * root must exist before they are created. Both can be dragged, and the dropped position is saved
 * to config.
 */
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
        /// <summary>
        /// The background Image is also the drag target (raycastTarget true), and its RectTransform
        /// is the rect that OnDrag moves.
        /// </summary>
        private Image background;
        private Image fill;
        private RectTransform rect;
        private RectTransform fillRect;

        /// <summary>
        /// Starts at 0, so the bar grows in from empty instead of jumping to the first reading.
        /// </summary>
        private float smoothNoise;

        private const float barWidth = 60f;
        private const float barHeight = 8f;

        /// <summary>
        /// StealthUIRoot.Instance must already exist, because the meter is parented under its
        /// canvas. Build runs straight after AddComponent, so every field is set before the
        /// controller first calls UpdateNoise.
        /// </summary>
        public static NoiseMeter Create()
        {
            GameObject meterObj = new GameObject("NoiseMeter");
            meterObj.transform.SetParent(StealthUIRoot.Instance.canvas.transform, false);

            NoiseMeter meter = meterObj.AddComponent<NoiseMeter>();
            meter.Build();

            return meter;
        }

        private void Build()
        {
            background = gameObject.AddComponent<Image>();
            background.color = new Color(0.1f, 0.1f, 0.1f, 0.7f);
            background.raycastTarget = true;

            rect = background.rectTransform;
            rect.sizeDelta = new Vector2(barWidth, barHeight);
            // The start position comes from config, and OnEndDrag writes it back there after each
            // drag.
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
            // The fill is anchored to the left edge with a left pivot, so a change to sizeDelta.x
            // grows the bar rightward from the left border.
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

        public void UpdateNoise(float noise)
        {
            // With t = deltaTime*8, at 60 fps t is about 0.133, so each frame closes about 13% of
            // the gap. For example, going from 0 toward a noise of 1 gives about 0.133 after one
            // frame. Mathf.Lerp clamps t, so a frame longer than 0.125 s snaps straight to the
            // target.
            smoothNoise = Mathf.Lerp(smoothNoise, noise, Time.deltaTime * 8f);

            // Clamp01 keeps the width between 0 and 58 pixels even if noise goes past 1. For
            // example, smoothNoise 0.5 gives 29 pixels.
            float width = Mathf.Clamp01(smoothNoise) * (barWidth - 2f);
            fillRect.sizeDelta = new Vector2(width, -2f);

            // Three color bands split at 0.33 and 0.66. For example, 0.5 falls in the middle band
            // with t = 0.17/0.33 ≈ 0.52, about halfway from yellow to orange. The last band
            // divides by 0.34 so that it reaches pure red at 1.0, and Color.Lerp clamps t, so
            // values above 1 stay red.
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

        /// <summary>
        /// A deactivated object also receives no drag events.
        /// </summary>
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
            // Stores the dropped position so that Build restores it next time. Save is called on
            // the file that holds the X entry.
            ShadowsOfMidgardConfig.UI_NoisePosX.Value = rect.anchoredPosition.x;
            ShadowsOfMidgardConfig.UI_NoisePosY.Value = rect.anchoredPosition.y;
            ShadowsOfMidgardConfig.UI_NoisePosX.ConfigFile.Save();
        }
    }

    public static class SpriteLoader
    {
        /// <summary>
        /// One cache serves both loaders and is keyed by the name passed in, so a sprite built by
        /// either loader is returned by both for that name. Failed loads are not cached, so they
        /// are tried again on every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static MethodInfo _loadImageMethod;

        /// <summary>
        /// Tries the cache first, then a file under the plugin folder, then an embedded resource of
        /// the same name. It returns null only when both sources fail.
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
                    // Reached when the disk bytes did not decode. Control falls through to the
                    // embedded copy.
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
                    // The embedded bytes are written out so a later load can find the disk file. A
                    // failed write is only logged, and the sprite is still returned.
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
        /// Reads only the embedded resource and never touches the disk. On a hit it shares the
        /// cache with LoadSprite.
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
        /// Tries the exact manifest resource name first. If that fails, it takes the first name
        /// ending with resourceName, ignoring case, so "eye.png" can match a namespace-prefixed
        /// resource. It returns null when nothing matches or when any exception is thrown.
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
                            // If several resources end with the same name, the first one in
                            // enumeration order wins.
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

        private static Texture2D DecodePNG(byte[] data)
        {
            try
            {
                // The method is found by reflection once and reused. The three-argument overload
                // is tried first, then the two-argument one. If neither is found, the field stays
                // null and the lookup is tried again on the next call.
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

                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Passing false as markNonReadable keeps the pixel data readable on the CPU after
                // upload.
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

        /// <summary>
        /// Static, so every StealthGem shares one sprite that is loaded once.
        /// </summary>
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
        /// Tries the embedded resource first, then LoadSprite, which itself tries disk and then
        /// embedded. If all of them fail, the sprite stays null and the Image draws a plain colored
        /// rectangle.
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
        /// Starts at 1, so the first frame shows the icon at scale 0.95 instead of at its minimum.
        /// </summary>
        private float _smoothVis = 1f;

        public void UpdateGem(float visibility, VanillaAlertness state)
        {
            // Scale reflects visibility (larger when player is exposed)
            // Engaged state: always pulse regardless of visibility
            if (state != VanillaAlertness.Engaged)
            {
                // Uses the same per-frame smoothing as the noise bar. While Engaged this is
                // skipped, so _smoothVis stays frozen and Pulse controls the scale.
                _smoothVis = Mathf.Lerp(_smoothVis, visibility, Time.deltaTime * 8f);
                // Visibility is halved, so inputs from 0 to 2 map to scales from 0.5 to 1.4. For
                // example, a visibility of 1 gives t = 0.5 and a scale of 0.95. Values above 2
                // clamp at 1.4.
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
            // The phase advances 6 radians per second, so one pulse lasts about 1.05 s. The sine
            // is remapped from -1..1 to 0..1, which scales the icon between 1 and 1.3. The timer
            // is never reset, so later engagements pick up the phase where it stopped.
            pulseTimer += Time.deltaTime * 6f;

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

        /// <summary>
        /// Creates a single controller that survives scene loads. StealthUIRoot.Awake calls this,
        /// so the root canvas exists before Update builds any widgets.
        /// </summary>
        public static void Init()
        {
            if (Instance != null)
                return;

            GameObject obj = new GameObject("StealthUIController");
            DontDestroyOnLoad(obj);

            Instance = obj.AddComponent<StealthUIController>();
        }

        /// <summary>
        /// Runs every frame but does nothing until a local player exists. The HUD is shown only
        /// while DebugVision is on.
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

            // The widgets are built on the first frame that has both a local player and
            // DebugVision enabled. After that they are only hidden and shown again, never rebuilt.
            if (!_initialized)
            {
                _gem = StealthGem.Create();
                _noiseMeter = NoiseMeter.Create();
                _initialized = true;
            }

            _gem.SetVisible(true);
            _noiseMeter.SetVisible(true);

            float visibility = VisibilitySystem.GetVisibility(p);
            float noise = NoiseSystem.GetNoise(p);

            VanillaAlertness state = GetHighestAlertness();

            _gem.UpdateGem(visibility, state);
            _noiseMeter.UpdateNoise(noise);
        }

        /// <summary>
        /// Relies on the enum order Unaware &lt; Suspicious &lt; Alerted &lt; Engaged. The patches
        /// use the same order when they compare against Alerted. It covers every tracked enemy,
        /// skips null entries, and returns Unaware when there is no data.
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

        private void Awake()
        {
            // A second root destroys itself, so only one canvas and one controller ever exist.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 9999 draws this overlay above other overlay canvases with a lower
            // order.
            canvas.sortingOrder = 9999;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes and positions, such as the 60x8 bar, the 40x40 eye and the saved drag offsets,
            // are in 1920x1080 reference units and scale with the screen.
            scaler.referenceResolution = new Vector2(1920, 1080);

            // A GraphicRaycaster is needed for pointer drags to reach the two Images.
            if (!gameObject.TryGetComponent<GraphicRaycaster>(out _))
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // Pointer events need an EventSystem. One is created only when none exists and is kept
            // across scene loads.
            if (FindAnyObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
                DontDestroyOnLoad(es);
            }

            StealthUIController.Init();
        }

        /// <summary>
        /// Awake runs inside AddComponent, so Instance is already set when this method returns.
        /// </summary>
        public static void Init()
        {
            if (Instance != null)
                return;

            GameObject go = new GameObject("StealthUIRoot");
            go.AddComponent<StealthUIRoot>();
        }
    }
}
