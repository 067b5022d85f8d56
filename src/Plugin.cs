using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LoadingWidget
{
    /// <summary>
    /// The entry point the loader finds: binds the config, wires the backend, builds the panel and
    /// applies the Harmony patches.
    /// </summary>
    [BepInPlugin(Guid, "LoadingWidget", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        private const string Guid = "LoadingWidget";

        internal static new ManualLogSource Logger;
        internal static ConfigEntry<bool> ShowPanel;
        internal static ConfigEntry<bool> ShowPlayerHeads;
        internal static ConfigEntry<bool> StateDiagnostics;

        /// <summary>
        /// The backend is selected before the panel is built, because each row asks it for a head
        /// during the panel's Awake.
        /// </summary>
        private void Awake()
        {
            Logger = base.Logger;
            ShowPanel = Config.Bind("General", "ShowPanel", true, "Show the lobby overlay while a level loads.");
            ShowPlayerHeads = Config.Bind("General", "ShowPlayerHeads", true, "Draw each player's head instead of a plain role icon.");
            StateDiagnostics = Config.Bind("Debug", "StateDiagnostics", false, "Log the panel's load state every 2 seconds.");

            Bridge.Select(new NativeBackend());
            LoadingPanel.Init();
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
