// Stand-in for MenuLib's plug-in class, so the chainloader lists and starts MenuLib as the installed plug-in it is.
using BepInEx;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.5.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
    }
}
