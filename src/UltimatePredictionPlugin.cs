/*
 * Starts the mod on plugin load and undoes it on unload. Config is set up, Harmony patches in this
 * assembly are applied, and a persistent manager object is created to host the prediction and
 * config-watching components. Teardown runs in reverse order: it unpatches, restores held items,
 * clears previews, destroys the manager and disposes assets last.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UltimatePrediction
{
    [BepInPlugin("com.mimemex.peak.ultimateprediction", "UltimatePrediction", "2.0.0")]
    public class UltimatePredictionPlugin : BaseUnityPlugin
    {
        internal static UltimatePredictionPlugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;
        private GameObject _managerGo;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Cfg.Init(Config);

            // A patching failure is only logged as a warning, so loading still goes on to create
            // the manager.
            try
            {
                _harmony = new Harmony("com.mimemex.peak.ultimateprediction");
                _harmony.PatchAll(typeof(PhotonViewIsMinePatch).Assembly);
            }
            catch (Exception e)
            {
                Log.LogWarning("[UP] PhotonView.IsMine 补丁失败，绳索预览将退化为只读显示：" + e.Message);
            }

            _managerGo = new GameObject("UltimatePrediction.Manager");
            // The manager object and its components persist across scene loads until this plugin
            // is destroyed.
            UnityEngine.Object.DontDestroyOnLoad(_managerGo);
            _managerGo.AddComponent<PredictionManager>();
            _managerGo.AddComponent<ConfigWatcher>();

            Log.LogInfo("UltimatePrediction 已加载：落点预测 / 绳索锁链 / 爆炸范围 就绪。");
        }

        private void OnDestroy()
        {
            if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
            HeldItemHider.Restore();
            PreviewRegistry.Clear();
            if (_managerGo != null) { Destroy(_managerGo); _managerGo = null; }
            PreviewAssets.Dispose();
            Instance = null;
        }
    }
}
