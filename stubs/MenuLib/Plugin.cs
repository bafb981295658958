// Stand-in for MenuLib's plug-in class: listed and started by the chainloader, it hooks the game's pages so the builders run.
using BepInEx;
using HarmonyLib;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.5.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        // As MenuLib does, the lobby and escape pages' Start is hooked with Harmony.
        private void Awake()
        {
            var harmony = new Harmony("nickklmao.menulib");
            var started = new HarmonyMethod(typeof(MenuAPI), nameof(MenuAPI.PageStarted));
            harmony.Patch(AccessTools.Method(typeof(MenuPageLobby), "Start"), postfix: started);
            harmony.Patch(AccessTools.Method(typeof(MenuPageEsc), "Start"), postfix: started);
        }
    }
}
