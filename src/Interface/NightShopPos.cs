/*
 * Harmony postfixes on two game constructors copy the upgrade-slot layout into NightShop's static
 * fields. The FamilyVisuals postfix stores the start position and step. It then derives the slot
 * size from the step, unless the FamilyVisualsDim postfix has already run and set SizeFromGame.
 * HaveLayout is set only after the positions are stored.
 */
using System;
using HarmonyLib;
using BepInEx.Logging;
using app.vis;
using play.night;

namespace PapersPleasePlus.Interface
{
	[HarmonyPatch]
	static class FamilyVisualsCtorPatch
	{
		static System.Reflection.MethodBase TargetMethod()
		{
			return AccessTools.Method(typeof(play.night.FamilyVisuals), "__hx_ctor_play_night_FamilyVisuals");
		}
		static void Postfix(play.night.FamilyVisuals __0)
		{
			try
			{
				var p0 = __0.upgradesPos0;
				var ps = __0.upgradesStep;
				if (p0 == null || ps == null) return;
				NightShop.PosX = p0.x; NightShop.PosY = p0.y;
				NightShop.StepX = ps.x; NightShop.StepY = ps.y;
				if (!NightShop.SizeFromGame)
				{
					// The slot height is the larger step magnitude minus two, with a floor of 10.
					// For example, step (0, 40) gives height 38 and width 114.
					double m = Math.Max(Math.Abs(ps.x), Math.Abs(ps.y));
					NightShop.SlotH = Math.Max(10.0, m - 2.0);
					NightShop.SlotW = NightShop.SlotH * 3.0;
				}
				NightShop.HaveLayout = true;
				Plugin.Logger.LogInfo($"[Améliorations] Places : départ ({p0.x}, {p0.y}), pas ({ps.x}, {ps.y}), " +
					$"taille {NightShop.SlotW}x{NightShop.SlotH}.");
			}
			catch (Exception e) { Plugin.Logger.LogWarning($"[Améliorations] Places introuvables : {e.Message}"); }
		}
	}

	[HarmonyPatch]
	static class FamilyVisualsDimCtorPatch
	{
		static System.Reflection.MethodBase TargetMethod()
		{
			return AccessTools.Method(typeof(play.night.FamilyVisualsDim),
				"__hx_ctor_play_night_FamilyVisualsDim");
		}
		static void Postfix(FamilyVisualsDim __0)
		{
			try
			{
				// Sizes are taken only when both are positive. Otherwise any step-derived size
				// stays as it is.
				if (__0.kUpgradeWidth > 0 && __0.kUpgradeHeight > 0)
				{
					NightShop.SlotW = __0.kUpgradeWidth;
					NightShop.SlotH = __0.kUpgradeHeight;
					NightShop.SizeFromGame = true;
				}
			}
			catch (Exception) { }
		}
	}
}
