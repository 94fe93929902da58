/*
 * Resolves the controller mod's types and members by name through Harmony's AccessTools, and
 * exposes typed getters and setters over them. Initialize must run first, because it fills the
 * static Type properties and the cached FieldInfo, PropertyInfo and MethodInfo handles that the
 * other methods read. Instances of the mod's types are passed in and returned as plain objects, so
 * callers never reference those types directly. When a member is missing, most accessors fall back
 * to null, zero, false or a fixed default instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompanyModdedMonsters.Core
{
    /// <summary>
    /// All access to ControlCompany (and related) types goes through here via reflection,
    /// so this mod has no compile-time dependency on any of those assemblies.
    /// </summary>
    public static class ControlCompanyBridge
    {
        /// <summary>
        /// Set only by Initialize, and true only once the core types and six key members have all
        /// been found.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// All eight stay null until Initialize runs; EnemyAIPatchType is looked up but is not
        /// required for success.
        /// </summary>
        public static Type? ControlCenterType { get; private set; }
        public static Type? EnemyConfigurationType { get; private set; }
        public static Type? EnemyAttributesType { get; private set; }
        public static Type? ControllableEnemyType { get; private set; }
        public static Type? EnemyControllerType { get; private set; }
        public static Type? EnemyAIControllerType { get; private set; }
        public static Type? CustomPlayerControllerType { get; private set; }
        public static Type? EnemyAIPatchType { get; private set; }

        // ControlCenter members
        private static FieldInfo? _ccInstanceField;
        /// <summary>
        /// These are instance members, read from the object returned by the static Instance field
        /// above.
        /// </summary>
        private static FieldInfo? _ccCurrentControlledEnemyField;
        private static FieldInfo? _ccCurrentModeField;
        private static FieldInfo? _ccIndoorEnemiesOfLevelField;
        private static FieldInfo? _ccOutdoorEnemiesOfLevelField;
        private static FieldInfo? _ccAllIndoorEnemiesField;
        private static FieldInfo? _ccAllOutdoorEnemiesField;
        private static FieldInfo? _ccIsGhostIndoorsField;
        private static MethodInfo? _ccGetHostPlayerMethod;

        // EnemyAttributes properties
        private static PropertyInfo? _attrWalkSpeedProp;
        private static PropertyInfo? _attrRunSpeedProp;
        private static PropertyInfo? _attrPlayerControlsRotationProp;
        private static PropertyInfo? _attrCamHeightProp;
        private static PropertyInfo? _attrCamDistanceProp;
        private static PropertyInfo? _attrEnemyNameProp;
        private static PropertyInfo? _attrEnemyPositionOffsetProp;
        private static PropertyInfo? _attrUseLerpRotationProp;

        // ControllableEnemy members
        private static MethodInfo? _ceFromSpawnableEnemyMethod;
        private static PropertyInfo? _ceEnemyNameProp;
        private static PropertyInfo? _ceEnemyPrefabProp;
        private static PropertyInfo? _ceAllowlistedProp;

        // EnemyController members
        private static FieldInfo? _ecEnemyGameObjectField;
        private static FieldInfo? _ecIsAIControlledField;
        private static FieldInfo? _ecControlEnemyRotationField;
        private static FieldInfo? _ecControlEnemyMovementField;

        // EnemyAIController members
        private static FieldInfo? _eaicEnemyAIField;
        private static FieldInfo? _eaicEnemyAIAgentField;
        private static FieldInfo? _eaicOriginalAngularSpeedField;
        private static FieldInfo? _eaicOriginalSpeedField;

        // CustomPlayerController members
        private static FieldInfo? _cpcCharacterControllerField;
        private static PropertyInfo? _cpcWalkSpeedProp;
        private static PropertyInfo? _cpcRunSpeedProp;

        /// <summary>
        /// Returns at once after a success; after a failure IsInitialized stays false, so a later
        /// call repeats every lookup.
        /// </summary>
        public static bool Initialize()
        {
            if (IsInitialized)
            {
                return true;
            }

            // TypeByName yields null for a type that is not loaded, which is how an absent or
            // renamed type is detected here.
            ControlCenterType = AccessTools.TypeByName("ControlCompany.Core.ControlCenter");
            EnemyConfigurationType = AccessTools.TypeByName("ControlCompany.Core.Config.EnemyConfiguration");
            EnemyAttributesType = AccessTools.TypeByName("ControlCompany.Core.Config.EnemyAttributes");
            ControllableEnemyType = AccessTools.TypeByName("ControlCompany.Core.Enemy.ControllableEnemy");
            EnemyControllerType = AccessTools.TypeByName("ControlCompany.Core.EnemyController");
            EnemyAIControllerType = AccessTools.TypeByName("ControlCompany.Core.EnemyAIController");
            CustomPlayerControllerType = AccessTools.TypeByName("ControlCompany.Core.CustomPlayerController");
            EnemyAIPatchType = AccessTools.TypeByName("ControlCompany.Patches.EnemyAIPatch");

            // EnemyAIPatchType is left out of this check, so its absence alone does not fail
            // initialization.
            if (ControlCenterType == null || EnemyConfigurationType == null || EnemyAttributesType == null ||
                ControllableEnemyType == null || EnemyControllerType == null || EnemyAIControllerType == null ||
                CustomPlayerControllerType == null)
            {
                Plugin.Log.LogError("Failed to locate one or more ControlCompany core types.");
                return false;
            }

            _ccInstanceField = AccessTools.Field(ControlCenterType, "Instance");
            _ccCurrentControlledEnemyField = AccessTools.Field(ControlCenterType, "currentControlledEnemy");
            _ccCurrentModeField = AccessTools.Field(ControlCenterType, "currentMode");
            _ccIndoorEnemiesOfLevelField = AccessTools.Field(ControlCenterType, "indoorEnemiesOfLevel");
            _ccOutdoorEnemiesOfLevelField = AccessTools.Field(ControlCenterType, "outdoorEnemiesOfLevel");
            _ccAllIndoorEnemiesField = AccessTools.Field(ControlCenterType, "allIndoorEnemies");
            _ccAllOutdoorEnemiesField = AccessTools.Field(ControlCenterType, "allOutdoorEnemies");
            _ccIsGhostIndoorsField = AccessTools.Field(ControlCenterType, "isGhostIndoors");
            // A missing member leaves its handle null instead of throwing, and the accessors below
            // check for that.
            _ccGetHostPlayerMethod = AccessTools.Method(ControlCenterType, "GetHostPlayer");

            _attrWalkSpeedProp = AccessTools.Property(EnemyAttributesType, "WalkSpeed");
            _attrRunSpeedProp = AccessTools.Property(EnemyAttributesType, "RunSpeed");
            _attrPlayerControlsRotationProp = AccessTools.Property(EnemyAttributesType, "PlayerControlsRotation");
            _attrCamHeightProp = AccessTools.Property(EnemyAttributesType, "CamHeight");
            _attrCamDistanceProp = AccessTools.Property(EnemyAttributesType, "CamDistance");
            _attrEnemyNameProp = AccessTools.Property(EnemyAttributesType, "EnemyName");
            _attrEnemyPositionOffsetProp = AccessTools.Property(EnemyAttributesType, "EnemyPositionOffset");
            _attrUseLerpRotationProp = AccessTools.Property(EnemyAttributesType, "UseLerpRotation");

            // The parameter list pins the overload that takes a SpawnableEnemyWithRarity, which
            // matches the argument CreateControllableEnemy passes.
            _ceFromSpawnableEnemyMethod = AccessTools.Method(ControllableEnemyType, "FromSpawnableEnemy",
                new[] { typeof(SpawnableEnemyWithRarity) });
            _ceEnemyNameProp = AccessTools.Property(ControllableEnemyType, "EnemyName");
            _ceEnemyPrefabProp = AccessTools.Property(ControllableEnemyType, "EnemyPrefab");
            _ceAllowlistedProp = AccessTools.Property(ControllableEnemyType, "Allowlisted");

            _ecEnemyGameObjectField = AccessTools.Field(EnemyControllerType, "enemyGameObject");
            _ecIsAIControlledField = AccessTools.Field(EnemyControllerType, "isAIControlled");
            _ecControlEnemyRotationField = AccessTools.Field(EnemyControllerType, "controlEnemyRotation");
            _ecControlEnemyMovementField = AccessTools.Field(EnemyControllerType, "controlEnemyMovement");

            _eaicEnemyAIField = AccessTools.Field(EnemyAIControllerType, "enemyAI");
            _eaicEnemyAIAgentField = AccessTools.Field(EnemyAIControllerType, "enemyAIAgent");
            _eaicOriginalAngularSpeedField = AccessTools.Field(EnemyAIControllerType, "originalAgentAngularSpeed");
            _eaicOriginalSpeedField = AccessTools.Field(EnemyAIControllerType, "originalAgentSpeed");

            _cpcCharacterControllerField = AccessTools.Field(CustomPlayerControllerType, "characterController");
            _cpcWalkSpeedProp = AccessTools.Property(CustomPlayerControllerType, "WalkSpeed");
            _cpcRunSpeedProp = AccessTools.Property(CustomPlayerControllerType, "RunSpeed");

            // Only these six handles gate success; the other handles may still be null and are
            // guarded where they are used.
            IsInitialized = _ccInstanceField != null && _attrWalkSpeedProp != null && _ceFromSpawnableEnemyMethod != null &&
                            _ecIsAIControlledField != null && _eaicEnemyAIField != null && _cpcCharacterControllerField != null;
            return IsInitialized;
        }

        /// <summary>
        /// Passing null as the target reads the static field; returns null before Initialize or
        /// when the field holds no instance.
        /// </summary>
        public static object? GetControlCenterInstance() => _ccInstanceField?.GetValue(null);

        public static object? GetCurrentControlledEnemy()
        {
            var cc = GetControlCenterInstance();
            // Null when there is no ControlCenter instance or the field was not found.
            return cc == null ? null : _ccCurrentControlledEnemyField?.GetValue(cc);
        }

        public static int GetCurrentMode()
        {
            var cc = GetControlCenterInstance();
            // Convert.ToInt32 turns the boxed mode value, such as an enum, into its integer; 0 is
            // returned when there is no instance or field.
            return cc == null || _ccCurrentModeField == null ? 0 : Convert.ToInt32(_ccCurrentModeField.GetValue(cc));
        }

        public static bool IsGhostIndoors()
        {
            var cc = GetControlCenterInstance();
            // False when the instance or the field is missing; otherwise the stored flag is
            // unboxed.
            return cc != null && _ccIsGhostIndoorsField != null && (bool)_ccIsGhostIndoorsField.GetValue(cc);
        }

        public static PlayerControllerB? GetHostPlayer()
        {
            var cc = GetControlCenterInstance();
            // The result is cast with as, so a return value that is not a PlayerControllerB also
            // comes back as null.
            return cc == null ? null : _ccGetHostPlayerMethod?.Invoke(cc, null) as PlayerControllerB;
        }

        /// <summary>
        /// Each list getter takes the ControlCenter instance explicitly and yields null when the
        /// field is missing or its value is not an IList.
        /// </summary>
        public static IList? GetIndoorEnemiesOfLevel(object cc) => _ccIndoorEnemiesOfLevelField?.GetValue(cc) as IList;
        public static IList? GetOutdoorEnemiesOfLevel(object cc) => _ccOutdoorEnemiesOfLevelField?.GetValue(cc) as IList;
        public static IList? GetAllIndoorEnemies(object cc) => _ccAllIndoorEnemiesField?.GetValue(cc) as IList;
        public static IList? GetAllOutdoorEnemies(object cc) => _ccAllOutdoorEnemiesField?.GetValue(cc) as IList;

        public static object? CreateControllableEnemy(EnemyType enemyType)
        {
            if (enemyType == null || _ceFromSpawnableEnemyMethod == null)
            {
                return null;
            }

            // Wraps the EnemyType with a rarity of 1 to match the factory's parameter type.
            var spawnable = new SpawnableEnemyWithRarity(enemyType, 1);
            var result = _ceFromSpawnableEnemyMethod.Invoke(null, new object[] { spawnable });
            // The created entry is marked allowlisted when that property exists; a null result is
            // returned unchanged.
            if (result != null && _ceAllowlistedProp != null)
            {
                _ceAllowlistedProp.SetValue(result, true);
            }

            return result;
        }

        /// <summary>
        /// Both return null when the property is missing or holds a value of another type.
        /// </summary>
        public static string? GetControllableEnemyName(object ce) => _ceEnemyNameProp?.GetValue(ce) as string;
        public static GameObject? GetControllableEnemyPrefab(object ce) => _ceEnemyPrefabProp?.GetValue(ce) as GameObject;

        /// <summary>
        /// Needs Initialize to have found EnemyAttributesType, because the null-forgiving operator
        /// lets a null type reach Activator.CreateInstance. The defaults are camera distance -3.5,
        /// height 2, and player-controlled lerped rotation. The position offset is written only
        /// when one is given; otherwise it keeps whatever value the new instance starts with.
        /// </summary>
        public static object CreateEnemyAttributes(string enemyName, float walkSpeed, float runSpeed,
            float camDistance = -3.5f, float camHeight = 2f, bool playerControlsRotation = true,
            bool useLerpRotation = true, Vector3? positionOffset = null)
        {
            var attrs = Activator.CreateInstance(EnemyAttributesType!)!;
            _attrEnemyNameProp?.SetValue(attrs, enemyName);
            _attrWalkSpeedProp?.SetValue(attrs, walkSpeed);
            _attrRunSpeedProp?.SetValue(attrs, runSpeed);
            _attrCamDistanceProp?.SetValue(attrs, camDistance);
            _attrCamHeightProp?.SetValue(attrs, camHeight);
            _attrPlayerControlsRotationProp?.SetValue(attrs, playerControlsRotation);
            _attrUseLerpRotationProp?.SetValue(attrs, useLerpRotation);
            if (positionOffset.HasValue)
            {
                _attrEnemyPositionOffsetProp?.SetValue(attrs, positionOffset.Value);
            }

            return attrs;
        }

        public static EnemyAI? GetEnemyAI(object? controller)
        {
            // Anything that is not an EnemyAIController instance yields null; the type must
            // already be resolved, or the IsInstanceOfType call throws.
            if (controller == null || !EnemyAIControllerType!.IsInstanceOfType(controller))
            {
                return null;
            }

            return _eaicEnemyAIField?.GetValue(controller) as EnemyAI;
        }

        /// <summary>
        /// Uses the same type gate as GetEnemyAI and returns the agent the controller holds, or
        /// null.
        /// </summary>
        public static NavMeshAgent? GetEnemyAIAgent(object? controller)
        {
            if (controller == null || !EnemyAIControllerType!.IsInstanceOfType(controller))
            {
                return null;
            }

            return _eaicEnemyAIAgentField?.GetValue(controller) as NavMeshAgent;
        }

        /// <summary>
        /// Falls back to 5 here and 120 below when the controller or the field is absent; otherwise
        /// the stored value is unboxed as a float.
        /// </summary>
        public static float GetOriginalAgentSpeed(object? controller)
            => controller == null || _eaicOriginalSpeedField == null ? 5f : (float)_eaicOriginalSpeedField.GetValue(controller);

        public static float GetOriginalAgentAngularSpeed(object? controller)
            => controller == null || _eaicOriginalAngularSpeedField == null ? 120f : (float)_eaicOriginalAngularSpeedField.GetValue(controller);

        /// <summary>
        /// Unlike GetEnemyAI, this accessor and the ones that follow do not test the controller's
        /// type before reading.
        /// </summary>
        public static GameObject? GetEnemyGameObject(object? controller)
            => controller == null ? null : _ecEnemyGameObjectField?.GetValue(controller) as GameObject;

        /// <summary>
        /// False for a null controller or a missing field; otherwise the flag stored on the
        /// controller.
        /// </summary>
        public static bool IsAIControlled(object? controller)
            => controller != null && _ecIsAIControlledField != null && (bool)_ecIsAIControlledField.GetValue(controller);

        /// <summary>
        /// Does nothing when the field was not found; otherwise the value is written directly to
        /// the controller's field.
        /// </summary>
        public static void SetControlRotation(object? controller, bool value)
            => _ecControlEnemyRotationField?.SetValue(controller, value);

        public static void SetControlMovement(object? controller, bool value)
            => _ecControlEnemyMovementField?.SetValue(controller, value);

        /// <summary>
        /// Writes both speeds through properties, so any logic in their setters runs; each write is
        /// skipped if its property was not found.
        /// </summary>
        public static void SetWalkRunSpeed(object? controller, float walkSpeed, float runSpeed)
        {
            if (controller == null)
            {
                return;
            }

            _cpcWalkSpeedProp?.SetValue(controller, walkSpeed);
            _cpcRunSpeedProp?.SetValue(controller, runSpeed);
        }

        public static Vector3 GetControllerVelocity(object? controller)
        {
            // Reads the controller's CharacterController and returns its velocity, or Vector3.zero
            // when the controller, the field or the component is missing.
            var cc = controller == null ? null : _cpcCharacterControllerField?.GetValue(controller) as CharacterController;
            return cc == null ? Vector3.zero : cc.velocity;
        }
    }
}
