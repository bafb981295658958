// Stand-in for HarmonyX's HarmonyLib.HarmonyILManipulator: the attribute that marks an IL-manipulator patch method.
using System;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyILManipulator : Attribute
    {
    }
}
