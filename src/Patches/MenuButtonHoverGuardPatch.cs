using System;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;

namespace LateJoinPlus.Patches
{
	// A hover can reach a button whose page is already gone while the menu is being torn down; the
	// handler then throws a NullReferenceException. Only that failure is swallowed, and only while the
	// button or its page is gone or inactive.
	[HarmonyPatch(typeof(MenuButton), "RegisterHover")]
	internal static class MenuButtonHoverGuardPatch
	{
		private static readonly FieldInfo ParentPageField = Reflect.Field(typeof(MenuButton), "parentPage");

		/// <summary>
		/// Returning null swallows the exception; returning it unchanged lets it propagate.
		/// </summary>
		private static Exception Finalizer(Exception __exception, MenuButton __instance)
		{
			if (!(__exception is NullReferenceException)) return __exception;
			try
			{
				// The page is read before the null check on the instance, so a destroyed button
				// throws here and the catch swallows it.
				var page = Reflect.Get<MenuPage>(ParentPageField, __instance);
				if (__instance == null || !__instance.gameObject.activeInHierarchy ||
					page == null || !page.gameObject.activeInHierarchy)
					return null;
			}
			catch { return null; }
			return __exception;
		}
	}
}
