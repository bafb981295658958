// Stand-in for HarmonyX's namespace HarmonyLib.Tools, which the plug-in imports but takes nothing from.
namespace HarmonyLib.Tools
{
    public static class HarmonyFileLog
    {
    }
}
