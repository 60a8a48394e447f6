/*
 * Patches several game and mod methods through Harmony so they cope with player indices of four
 * and above, mismatched radar labels, null entries and missing enemy metadata. Awake stores the
 * logger and applies every [HarmonyPatch] class in the assembly. Patches on optional types use
 * Prepare to skip themselves when the named type is absent, and TargetMethod to resolve the method
 * by name. Transpilers rewrite IL in place and log when the match count is not exactly one,
 * returning the code either way. Prefixes return false to skip the original, setting __result
 * where it returns a value, and true to let it run.
 */
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace TestPackCompatibilityFix;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "priveria.testpack.compatibilityfix";
    public const string PluginName = "TestPack Compatibility Fix";
    public const string PluginVersion = "0.1.0";

    /// <summary>
    /// Assigned before PatchAll because transpilers run during patching and log through it.
    /// </summary>
    internal static ManualLogSource ModLogger = null!;

    private void Awake()
    {
        ModLogger = Logger;
        // A patch class whose Prepare returns false is not applied.
        new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
    }
}

internal static class RagdollTagCompatibility
{
    internal const string IndexedTagFormat = "PlayerRagdoll{0}";
    internal const string GenericRagdollTag = "PlayerRagdoll";

    /// <summary>
    /// Has the same (string, object) signature as string.Format, so it can replace that call in IL
    /// without changing the stack. Only the indexed format with an ID of 4 or more is redirected:
    /// ID 2 gives "PlayerRagdoll2" and ID 5 gives "PlayerRagdoll". Any other format, or an ID that
    /// does not convert, goes to string.Format.
    /// </summary>
    internal static string FormatRagdollTag(string format, object playerIdValue) =>
        format == IndexedTagFormat && TryConvertPlayerId(playerIdValue, out int playerId) && playerId >= 4
            ? GenericRagdollTag
            : string.Format(format, playerIdValue);

    private static bool TryConvertPlayerId(object value, out int playerId)
    {
        // Any exception from the conversion, such as a non-numeric string or an out-of-range
        // value, counts as no ID and yields -1 and false.
        try { playerId = Convert.ToInt32(value); return true; }
        catch { playerId = -1; return false; }
    }
}

[HarmonyPatch(typeof(DeadBodyInfo), "Start")]
internal static class DeadBodyInfoStartPatch
{
    /// <summary>
    /// Finds the call to string.Format(string, object) that has an ldstr of the indexed tag format
    /// among the five instructions before it, and points that call at FormatRagdollTag.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        MethodInfo stringFormat = AccessTools.Method(typeof(string), nameof(string.Format), new[] { typeof(string), typeof(object) });
        MethodInfo replacement = AccessTools.Method(typeof(RagdollTagCompatibility), nameof(RagdollTagCompatibility.FormatRagdollTag));
        int replacements = 0;

        for (int index = 0; index < code.Count; index++)
        {
            CodeInstruction instruction = code[index];
            bool formatsRagdollTag = false;
            // The window is clipped at the start of the method, and the ldstr must fall inside it
            // for the call to count.
            for (int lookBehind = Math.Max(0, index - 5); lookBehind < index; lookBehind++)
            {
                if (code[lookBehind].opcode == OpCodes.Ldstr && string.Equals(code[lookBehind].operand as string, RagdollTagCompatibility.IndexedTagFormat, StringComparison.Ordinal))
                {
                    formatsRagdollTag = true;
                    break;
                }
            }
            bool callsStringFormat = (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                                     Equals(instruction.operand, stringFormat);
            if (formatsRagdollTag && callsStringFormat)
            {
                // Callvirt becomes Call because the replacement is static, and the values already
                // on the stack match its parameters.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
        }

        // Zero or several matches means the IL does not fit this pattern. The error is logged and
        // the list is returned with whatever changes were made.
        if (replacements != 1)
        {
            Plugin.ModLogger.LogError($"Ragdoll tag patch expected one replacement, got {replacements}.");
        }
        return code;
    }
}

[HarmonyPatch(typeof(PlayerPhysicsRegion), "OnTriggerStay")]
internal static class PlayerPhysicsRegionPatch
{
    /// <summary>
    /// Handles only colliders on layer 20 named "spine.002" whose DeadBodyInfo has a playerObjectId
    /// of 4 or higher. Every other collider returns true, so the original OnTriggerStay runs.
    /// </summary>
    private static bool Prefix(PlayerPhysicsRegion __instance, Collider other)
    {
        if (other == null || other.gameObject.layer != 20 || other.gameObject.name != "spine.002")
        {
            return true;
        }

        DeadBodyInfo body = other.GetComponentInParent<DeadBodyInfo>();
        if (body == null || body.playerObjectId < 4)
        {
            return true;
        }
        // The body is parented to this region once, and later calls while it stays parented do
        // nothing. The original is skipped in both cases.
        if (!body.isParentedToPhysicsRegion)
        {
            body.SetPhysicsParent(__instance.physicsTransform, __instance.physicsCollider);
        }
        return false;
    }
}

internal static class RadarNameCompatibility
{
    /// <summary>
    /// Renames each radar entry whose label does not match its player's username. When
    /// updateVisibleLabel is true, it then copies the targeted entry's label into the map screen
    /// name text.
    /// </summary>
    internal static void Repair(ManualCameraRenderer renderer, bool updateVisibleLabel)
    {
        if (renderer == null || renderer.radarTargets == null)
        {
            return;
        }

        int repairs = 0;
        for (int index = 0; index < renderer.radarTargets.Count; index++)
        {
            TransformAndName entry = renderer.radarTargets[index];
            // Entries with no transform, no PlayerControllerB or an empty username are left
            // unchanged.
            if (entry is null || entry.transform == null) continue;
            PlayerControllerB player = entry.transform.gameObject.GetComponent<PlayerControllerB>();
            if (player == null || string.IsNullOrEmpty(player.playerUsername)) continue;
            if (!LabelBelongsToPlayer(entry.name, player.playerUsername))
            {
                entry.name = player.playerUsername;
                repairs++;
            }
        }

        if (repairs > 0)
        {
            Plugin.ModLogger.LogDebug($"Repaired {repairs} mismatched radar player name(s).");
        }

        // The visible label is written only when requested and when targetTransformIndex is a
        // valid index into radarTargets.
        if (!updateVisibleLabel || renderer.targetTransformIndex < 0 ||
            renderer.targetTransformIndex >= renderer.radarTargets.Count ||
            StartOfRound.Instance == null || StartOfRound.Instance.mapScreenPlayerName == null)
        {
            return;
        }

        TransformAndName target = renderer.radarTargets[renderer.targetTransformIndex];
        if (target is not null) StartOfRound.Instance.mapScreenPlayerName.text = target.name ?? string.Empty;
    }

    /// <summary>
    /// Accepts the exact username, or the username followed only by digits. For username "Player",
    /// the labels "Player" and "Player12" match, while "Player1a", "Play" and "" do not.
    /// </summary>
    private static bool LabelBelongsToPlayer(string label, string username)
    {
        if (string.Equals(label, username, StringComparison.Ordinal)) return true;
        if (string.IsNullOrEmpty(label) || !label.StartsWith(username, StringComparison.Ordinal)) return false;
        if (label.Length == username.Length) return false;
        for (int i = username.Length; i < label.Length; i++) if (!char.IsDigit(label[i])) return false;
        return true;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "SendNewPlayerValuesClientRpc")]
internal static class NewPlayerValuesPatch
{
    /// <summary>
    /// Repairs the main map screen and refreshes its visible name after player values are sent.
    /// </summary>
    private static void Postfix()
    {
        if (StartOfRound.Instance != null)
        {
            RadarNameCompatibility.Repair(StartOfRound.Instance.mapScreen, true);
        }
    }
}

[HarmonyPatch(typeof(ManualCameraRenderer), "SyncOrderOfRadarBoostersInList")]
internal static class RadarOrderPatch
{
    /// <summary>
    /// Runs after the reorder, so the repair sees the new order of radarTargets and updates the
    /// label at the current index.
    /// </summary>
    private static void Postfix(ManualCameraRenderer __instance) => RadarNameCompatibility.Repair(__instance, true);
}

[HarmonyPatch(typeof(ManualCameraRenderer), "updateMapTarget")]
internal static class UpdateMapTargetPatch
{
    /// <summary>
    /// Corrects the names before the original method runs, and writes no label text here.
    /// </summary>
    private static void Prefix(ManualCameraRenderer __instance) => RadarNameCompatibility.Repair(__instance, false);
}

[HarmonyPatch(typeof(ManualCameraRenderer), "UpdateRadarTargetName")]
internal static class UpdateRadarTargetNamePatch
{
    /// <summary>
    /// Corrects the names before UpdateRadarTargetName runs, and writes no label text here.
    /// </summary>
    private static void Prefix(ManualCameraRenderer __instance) => RadarNameCompatibility.Repair(__instance, false);
}

[HarmonyPatch]
internal static class FacilityMeltdownEnemyFilterPatch
{
    /// <summary>
    /// Holds enemy names already logged, so each skipped name is logged only once while the process
    /// runs.
    /// </summary>
    private static readonly HashSet<string> LoggedEnemyNames = new(StringComparer.Ordinal);

    /// <summary>
    /// Returning false when the named type is not loaded makes Harmony skip this patch.
    /// </summary>
    private static bool Prepare()
    {
        return AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler+<>c__DisplayClass20_0") != null;
    }

    /// <summary>
    /// Harmony binds the Prefix's enemy parameter to the target's parameter by name, and __result
    /// to its bool return value.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        Type displayClass = AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler+<>c__DisplayClass20_0");
        return displayClass == null
            ? null
            : AccessTools.Method(displayClass, "<HandleEnemies>b__0");
    }

    /// <summary>
    /// Returning false with __result set to false excludes the enemy. Returning true leaves the
    /// decision to the original method.
    /// </summary>
    private static bool Prefix(SpawnableEnemyWithRarity enemy, ref bool __result)
    {
        if (enemy == null || enemy.enemyType == null)
        {
            __result = false;
            return false;
        }

        // The extension type is looked up by name on every call. If GetDawnInfo(EnemyType) is not
        // found, the original runs unchanged.
        Type dawnExtensionType = AccessTools.TypeByName("Dawn.EnemyTypeExtensions");
        MethodInfo getDawnInfo = dawnExtensionType == null
            ? null
            : AccessTools.Method(dawnExtensionType, "GetDawnInfo", new[] { typeof(EnemyType) });
        if (getDawnInfo == null)
        {
            return true;
        }

        object dawnEnemyInfo;
        try
        {
            dawnEnemyInfo = getDawnInfo.Invoke(null, new object[] { enemy.enemyType });
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the TargetInvocationException thrown by Invoke, so the
            // message shows the underlying error. The enemy is then excluded.
            Plugin.ModLogger.LogWarning($"Could not check FacilityMeltdown enemy metadata: {exception.GetBaseException().Message}");
            __result = false;
            return false;
        }

        // Enemies that have the metadata still go through the original filter.
        if (dawnEnemyInfo != null)
        {
            return true;
        }

        // Uses the Unity object name when enemyName is empty.
        string enemyName = string.IsNullOrEmpty(enemy.enemyType.enemyName)
            ? enemy.enemyType.name
            : enemy.enemyType.enemyName;
        if (LoggedEnemyNames.Add(enemyName))
        {
            Plugin.ModLogger.LogDebug($"FacilityMeltdown skipped enemy without Dawn metadata: {enemyName}");
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class FacilityMeltdownEmergencyLightsPatch
{
    private static bool Prepare()
    {
        return AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.MeltdownEffects+<EmergencyLights>d__8") != null;
    }

    private static MethodBase TargetMethod()
    {
        Type stateMachineType = AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.MeltdownEffects+<EmergencyLights>d__8");
        return stateMachineType == null
            ? null
            : AccessTools.Method(stateMachineType, "MoveNext");
    }

    /// <summary>
    /// Runs before each MoveNext step. When there is no RoundManager or no animator list, setting
    /// __result to false and skipping the original ends the iteration.
    /// </summary>
    private static bool Prefix(ref bool __result)
    {
        RoundManager roundManager = RoundManager.Instance;
        if (roundManager == null || roundManager.allPoweredLightsAnimators == null)
        {
            __result = false;
            return false;
        }

        // Unity's overloaded == treats destroyed animators as null, so both null and destroyed
        // entries are removed from the shared list before the original step runs.
        roundManager.allPoweredLightsAnimators.RemoveAll(animator => animator == null);
        return true;
    }
}

[HarmonyPatch]
internal static class TheCabinetFollowingStatePatch
{
    /// <summary>
    /// Set by TargetMethod, which Harmony calls while patching, before the Prefix can run. It stays
    /// null if the base type has no field named owner.
    /// </summary>
    private static FieldInfo ownerField;

    private static bool Prepare()
    {
        return AccessTools.TypeByName("TheCabinet.CabinetState_Following") != null;
    }

    private static MethodBase TargetMethod()
    {
        Type stateType = AccessTools.TypeByName("TheCabinet.CabinetState_Following");
        if (stateType == null)
        {
            return null;
        }

        // owner is declared on the state's base type, so the lookup uses BaseType.
        ownerField = AccessTools.Field(stateType.BaseType, "owner");
        return AccessTools.Method(stateType, "ExecuteSlow");
    }

    /// <summary>
    /// Without a resolved field, the original always runs. Otherwise ExecuteSlow runs only when
    /// owner is an EnemyAI with a non-null targetPlayer.
    /// </summary>
    private static bool Prefix(object __instance)
    {
        if (ownerField == null)
        {
            return true;
        }

        EnemyAI owner = ownerField.GetValue(__instance) as EnemyAI;
        return owner != null && owner.targetPlayer != null;
    }
}

[HarmonyPatch]
internal static class CoronerGiantSapsuckerLogPatch
{
    /// <summary>
    /// Resolved in TargetMethod so that the transpiler, which Harmony calls afterwards, can match
    /// calls to ValidateIsPlayerDead(bool).
    /// </summary>
    private static MethodInfo validatePlayerDead;

    private static bool Prepare()
    {
        return AccessTools.TypeByName("Coroner.Patch.GiantKiwiAIAnimationEventBPatch") != null &&
               AccessTools.TypeByName("Coroner.Patch.CauseOfDeathPatchState") != null;
    }

    private static MethodBase TargetMethod()
    {
        Type patchType = AccessTools.TypeByName("Coroner.Patch.GiantKiwiAIAnimationEventBPatch");
        Type patchStateType = AccessTools.TypeByName("Coroner.Patch.CauseOfDeathPatchState");
        validatePlayerDead = patchStateType == null
            ? null
            : AccessTools.Method(patchStateType, "ValidateIsPlayerDead", new[] { typeof(bool) });
        return patchType == null
            ? null
            : AccessTools.Method(patchType, "Postfix");
    }

    /// <summary>
    /// Changes the argument of ValidateIsPlayerDead calls from true to false, but only where a
    /// literal ldc.i4.1 comes directly before the call.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        int replacements = 0;
        // Starts at 1 because each step reads the previous instruction.
        for (int index = 1; index < code.Count; index++)
        {
            CodeInstruction instruction = code[index];
            bool callsValidation = (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                                   Equals(instruction.operand, validatePlayerDead);
            bool passesVerifyDeath = code[index - 1].opcode == OpCodes.Ldc_I4_1;
            if (callsValidation && passesVerifyDeath)
            {
                code[index - 1].opcode = OpCodes.Ldc_I4_0;
                // ldc.i4.0 takes no operand, so the old operand is cleared.
                code[index - 1].operand = null;
                replacements++;
            }
        }

        if (replacements != 1)
        {
            Plugin.ModLogger.LogWarning($"Coroner Giant Sapsucker log patch expected one replacement, got {replacements}.");
        }
        return code;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlot))]
internal static class DestroyItemInUtilitySlotPatch
{
    /// <summary>
    /// Replaces the six-instruction sequence for HUDManager.Instance.itemSlotIcons[arg1].enabled =
    /// false with ldarg.1 followed by a call to UpdateSlotIcon.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        MethodInfo getHudManager = AccessTools.PropertyGetter(typeof(HUDManager), nameof(HUDManager.Instance));
        FieldInfo iconArray = AccessTools.Field(typeof(HUDManager), nameof(HUDManager.itemSlotIcons));
        MethodInfo disableIcon = AccessTools.PropertySetter(typeof(Behaviour), nameof(Behaviour.enabled));
        MethodInfo replacement = AccessTools.Method(typeof(DestroyItemInUtilitySlotPatch), nameof(UpdateSlotIcon));
        int replacements = 0;

        // The bound keeps index + 5 inside the list, so the full six-instruction window can be
        // read.
        for (int index = 0; index + 5 < code.Count; index++)
        {
            bool isIndexedIconDisable =
                (code[index].opcode == OpCodes.Call || code[index].opcode == OpCodes.Callvirt) &&
                Equals(code[index].operand, getHudManager) &&
                code[index + 1].opcode == OpCodes.Ldfld && Equals(code[index + 1].operand, iconArray) &&
                code[index + 2].opcode == OpCodes.Ldarg_1 &&
                code[index + 3].opcode == OpCodes.Ldelem_Ref &&
                code[index + 4].opcode == OpCodes.Ldc_I4_0 &&
                (code[index + 5].opcode == OpCodes.Call || code[index + 5].opcode == OpCodes.Callvirt) &&
                Equals(code[index + 5].operand, disableIcon);

            if (!isIndexedIconDisable)
            {
                continue;
            }

            // Labels and exception blocks are moved from the first and last removed instructions
            // onto the new pair. Branches into the sequence and try/catch boundaries then still
            // land on real instructions.
            CodeInstruction itemSlotArgument = new(OpCodes.Ldarg_1);
            itemSlotArgument.labels.AddRange(code[index].labels);
            itemSlotArgument.blocks.AddRange(code[index].blocks);
            CodeInstruction disableSlot = new(OpCodes.Call, replacement);
            disableSlot.labels.AddRange(code[index + 5].labels);
            disableSlot.blocks.AddRange(code[index + 5].blocks);

            // Inserting disableSlot first and then itemSlotArgument at the same index puts the
            // argument load before the call.
            code.RemoveRange(index, 6);
            code.Insert(index, disableSlot);
            code.Insert(index, itemSlotArgument);
            replacements++;
            // Together with the loop's own increment, this steps past both inserted instructions.
            index++;
        }

        if (replacements != 1)
        {
            Plugin.ModLogger.LogWarning($"Utility-slot icon patch expected one replacement, got {replacements}.");
        }
        return code;
    }

    /// <summary>
    /// Slot 50 disables itemOnlySlotIcon. Any other slot disables its itemSlotIcons entry only when
    /// the slot is in range and the entry is not null, so out-of-range slots do nothing.
    /// </summary>
    private static void UpdateSlotIcon(int itemSlot)
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }

        if (itemSlot == 50)
        {
            if (hud.itemOnlySlotIcon != null)
            {
                hud.itemOnlySlotIcon.enabled = false;
            }
            return;
        }

        if (hud.itemSlotIcons != null && itemSlot >= 0 && itemSlot < hud.itemSlotIcons.Length &&
            hud.itemSlotIcons[itemSlot] != null)
        {
            hud.itemSlotIcons[itemSlot].enabled = false;
        }
    }
}
