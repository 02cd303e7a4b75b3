/*
 * Keeps every peer's gameplay config equal to the server's by sending it over two routed RPCs.
 * Init registers both handlers once networking exists. On the server it broadcasts at once and
 * starts a hidden behaviour that rebroadcasts every 30 seconds. On a client it sends a request,
 * and the server answers with a broadcast. The config travels as text of "Name=value;" pairs built
 * by reflection over the public instance fields of StealthConfigModel. Clients write the parsed
 * values in place into ShadowsOfMidgardConfig.Active and accept them only from the server peer.
 * The s_registered flag, shared by Init and Shutdown, decides whether Init does anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// ConfigSync: serialize host's StealthConfigModel and apply to all peers.
    /// </summary>
    public static class ConfigSync
    {
        /// <summary>
        /// Both peers must use identical names, because ZRoutedRpc matches handlers by these
        /// strings.
        /// </summary>
        private const string RPC_Request = "SOM_RequestConfig";
        private const string RPC_Response = "SOM_ConfigResponse";

        /// <summary>
        /// s_lock guards only reads and writes of s_registered. The RPC registration itself runs
        /// outside the lock.
        /// </summary>
        private static readonly object s_lock = new object();
        private static bool s_registered = false;
        private static GameObject s_syncGO;
        private const float ReSyncInterval = 30f; // seconds between host broadcasts

        /// <summary>
        /// Reads the flag under the same lock that Init and Shutdown use when they write it.
        /// </summary>
        public static bool IsRegistered { get { lock (s_lock) return s_registered; } }

        /// <summary>
        /// Initialize RPCs for config sync. Safe to call multiple times.
        /// Call on both server and clients after ZRoutedRpc is available.
        /// </summary>
        public static void Init()
        {
            try
            {
                lock (s_lock)
                {
                    // A second call after a successful registration returns here, so the handlers
                    // are not registered again.
                    if (s_registered)
                    {
                        ShadowsOfMidgard.Log.LogInfo("ConfigSync: already registered; skipping.");
                        return;
                    }
                }

                // Registration is skipped before networking exists; the plug-in's Update calls
                // Init again once ZRoutedRpc.instance exists.
                if (ZRoutedRpc.instance == null)
                {
                    ShadowsOfMidgard.Log.LogInfo("ConfigSync: ZRoutedRpc not ready; skipping config sync registration.");
                    return;
                }

                // Register response (peers) and request (server) handlers
                ZRoutedRpc.instance.Register<string>(RPC_Response, OnConfigResponse);
                // The server handles both RPCs, and so does a client. OnRequestConfig and
                // OnConfigResponse each check IsServer and ignore the message that is not meant
                // for their role.
                ZRoutedRpc.instance.Register<string>(RPC_Request, OnRequestConfig);

                lock (s_lock)
                {
                    s_registered = true;
                }

                // If running as server/host, broadcast authoritative config immediately
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Peers already connected get the config now. The periodic behaviour below
                    // covers peers that join later.
                    BroadcastConfig();

                    // Start a small background behaviour to periodically re-broadcast so late joiners get authoritative config
                    try
                    {
                        // The null check keeps a repeated Init on the server from making a second
                        // rebroadcast object. Without that, the config would be sent twice per
                        // interval.
                        if (s_syncGO == null)
                        {
                            s_syncGO = new GameObject("SOM_ConfigSync");
                            UnityEngine.Object.DontDestroyOnLoad(s_syncGO);
                            s_syncGO.hideFlags = HideFlags.HideAndDontSave;
                            s_syncGO.AddComponent<ConfigSyncBehaviour>();
                        }
                    }
                    catch (Exception ex)
                    {
                        ShadowsOfMidgard.Log.LogWarning($"ConfigSync: failed to create periodic re-sync behaviour: {ex}");
                    }
                }
                else
                {
                    // Client: request host config
                    try
                    {
                        // The request goes to Everybody with an empty string as a placeholder
                        // argument. Only the server acts on it.
                        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_Request, new object[] { string.Empty });
                    }
                    catch (Exception ex)
                    {
                        ShadowsOfMidgard.Log.LogWarning($"ConfigSync: failed to invoke request RPC: {ex}");
                    }
                }

                ShadowsOfMidgard.Log.LogInfo("ConfigSync initialized.");
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.Init exception: {ex}");
            }
        }

        // Server receives request from a client and responds
        private static void OnRequestConfig(long sender, string dummy)
        {
            try
            {
                // The server answers a request with a broadcast to all peers, not just to the
                // sender, so every connected client reapplies the config.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    BroadcastConfig();
                }
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.OnRequestConfig exception: {ex}");
            }
        }

        internal static void BroadcastConfig()
        {
            try
            {
                if (ShadowsOfMidgardConfig.Active == null)
                {
                    ShadowsOfMidgard.Log.LogWarning("ConfigSync: Active gameplay config is null; nothing to broadcast.");
                    return;
                }

                // If serialization fails, the payload is an empty string, and receiving clients
                // discard it.
                string payload = SerializeConfig(ShadowsOfMidgardConfig.Active);

                if (ZRoutedRpc.instance == null)
                {
                    ShadowsOfMidgard.Log.LogWarning("ConfigSync: ZRoutedRpc.instance is null; cannot broadcast.");
                    return;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_Response, new object[] { payload });
                ShadowsOfMidgard.Log.LogInfo("ConfigSync: broadcasted authoritative gameplay config to peers.");
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.BroadcastConfig exception: {ex}");
            }
        }

        // Client receives authoritative config and applies to Active
        private static void OnConfigResponse(long sender, string payload)
        {
            try
            {
                // The server receives its own broadcast because the target is Everybody. This
                // return keeps it from reapplying its own config.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Server already has authoritative config in memory.
                    return;
                }

                // The payload is applied only when the sender is the server peer, so config
                // messages from other clients are dropped.
                if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
                {
                    ShadowsOfMidgard.Log.LogWarning($"ConfigSync: ignoring config payload from non-server peer {sender}.");
                    return;
                }

                if (string.IsNullOrEmpty(payload))
                {
                    ShadowsOfMidgard.Log.LogWarning("ConfigSync: received empty config payload; ignoring.");
                    return;
                }

                if (ShadowsOfMidgardConfig.Active == null)
                {
                    ShadowsOfMidgard.Log.LogWarning("ConfigSync: Active gameplay config not initialized on client; cannot apply server config.");
                    return;
                }

                // Values are written into the existing Active instance in place, so code holding a
                // reference to Active sees the server's values.
                DeserializeAndApplyConfig(payload, ShadowsOfMidgardConfig.Active);
                ShadowsOfMidgard.Log.LogInfo("ConfigSync: applied server authoritative gameplay config (in-memory).");
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.OnConfigResponse exception: {ex}");
            }
        }

        // Reflection-based serializer/deserializer for StealthConfigModel
        private static string SerializeConfig(StealthConfigModel model)
        {
            try
            {
                // A null field value is skipped. Floats and doubles are written with the invariant
                // culture, so the decimal separator is always a dot. Bools are written as 1 or 0,
                // and any other type uses ToString. A float field holding 0.25 becomes
                // "Name=0.25;".
                var fields = typeof(StealthConfigModel).GetFields(BindingFlags.Instance | BindingFlags.Public);
                var sb = new StringBuilder();
                foreach (var f in fields)
                {
                    var val = f.GetValue(model);
                    if (val == null) continue;
                    string vs;
                    if (val is float) vs = ((float)val).ToString(CultureInfo.InvariantCulture);
                    else if (val is double) vs = ((double)val).ToString(CultureInfo.InvariantCulture);
                    else if (val is bool) vs = ((bool)val) ? "1" : "0";
                    else vs = val.ToString();
                    sb.Append(f.Name).Append("=").Append(vs).Append(";");
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.SerializeConfig exception: {ex}");
                return string.Empty;
            }
        }

        private static void DeserializeAndApplyConfig(string payload, StealthConfigModel target)
        {
            try
            {
                var fields = typeof(StealthConfigModel).GetFields(BindingFlags.Instance | BindingFlags.Public);
                var dict = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in fields) dict[f.Name] = f;

                // Empty entries, such as the one after the final ';', are dropped before parsing.
                var pairs = payload.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pair in pairs)
                {
                    // Splitting into at most two parts keeps any later '=' inside the value. A
                    // pair with no '=' is skipped.
                    var kv = pair.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0];
                    var valStr = kv[1];
                    // Field names are matched case-insensitively. Unknown keys are ignored, and so
                    // are fields of types other than float, double, bool or int, even though
                    // SerializeConfig sends them.
                    if (!dict.TryGetValue(key, out var f)) continue;

                    // Parse according to field type
                    if (f.FieldType == typeof(float))
                    {
                        // A value that fails to parse leaves the client's current value unchanged.
                        if (float.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv))
                            f.SetValue(target, fv);
                    }
                    else if (f.FieldType == typeof(double))
                    {
                        if (double.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv))
                            f.SetValue(target, dv);
                    }
                    else if (f.FieldType == typeof(bool))
                    {
                        // For a bool, "1" or "true" in any case sets true, and any other text sets
                        // false instead of being left unchanged.
                        if (valStr == "1" || valStr.Equals("true", StringComparison.OrdinalIgnoreCase))
                            f.SetValue(target, true);
                        else
                            f.SetValue(target, false);
                    }
                    else if (f.FieldType == typeof(int))
                    {
                        if (int.TryParse(valStr, out var iv)) f.SetValue(target, iv);
                    }
                }
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.DeserializeAndApplyConfig exception: {ex}");
            }
        }

        /// <summary>
        /// Clears the registration flag so that a later Init no longer skips, then destroys the
        /// rebroadcast object. Calling it when nothing is registered does nothing.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                // Mark unregistered and destroy sync GameObject
                lock (s_lock)
                {
                    if (!s_registered) return;
                    s_registered = false;
                }

                try
                {
                    if (s_syncGO != null)
                    {
                        UnityEngine.Object.Destroy(s_syncGO);
                        s_syncGO = null;
                    }
                }
                catch (Exception ex)
                {
                    ShadowsOfMidgard.Log.LogWarning($"ConfigSync.Shutdown: failed to destroy sync GameObject: {ex}");
                }

                ShadowsOfMidgard.Log.LogInfo("ConfigSync: shutdown complete.");
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log.LogWarning($"ConfigSync.Shutdown exception: {ex}");
            }
        }

        // Small MonoBehaviour to periodically re-broadcast server authoritative config
        private class ConfigSyncBehaviour : MonoBehaviour
        {
            private float _timer = 0f;

            void Update()
            {
                try
                {
                    // The timer accumulates frame time and restarts at 0 once it reaches
                    // ReSyncInterval. At 60 frames per second, that is a broadcast about every
                    // 1800 frames.
                    _timer += Time.deltaTime;
                    if (_timer >= ReSyncInterval)
                    {
                        _timer = 0f;
                        // The server check runs on each tick, so if this host stops being the
                        // server, the ticks go on but nothing is sent.
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                            ConfigSync.BroadcastConfig();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ShadowsOfMidgard.Log.LogWarning($"ConfigSyncBehaviour.Update exception: {ex}");
                }
            }

            void OnDestroy()
            {
                // nothing special; destroying the GO externally
            }
        }
    }
}
