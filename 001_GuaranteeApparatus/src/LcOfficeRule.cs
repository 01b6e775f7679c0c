/*
 * Recognizes one known custom interior and the apparatus items tied to it, using plugin
 * registration, name fragments and members reached by reflection. Matches first requires the
 * interior's plugin to be registered. It then accepts any of three signs: matching level-loader
 * dungeon metadata, an office apparatus item in the dungeon, or the elevator system inside the
 * dungeon hierarchy. DetectCustomApparatus reports the elevator system in preference to such an
 * item. IsCustomControlledLungProp decides whether a single LungProp belongs to the interior by
 * its item or its place at the elevator.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GuaranteeApparatus
{
    internal sealed class LcOfficeRule : IKnownCustomInteriorRule
    {
        private const string PluginGuid = "Piggy.LCOffice";
        private const string OfficeModName = "LC Office";
        private const string OfficeElevatorTypeName = "LCOffice.Components.ElevatorSystem";
        private const string OfficeInsertedFieldName = "inserted";
        private const string OfficeSystemPropertyName = "System";
        private const string OfficeLungParentFieldName = "lungParent";

        /// <summary>
        /// Each member is resolved by name once. The null-conditional reads below tolerate a
        /// property or field that was not found.
        /// </summary>
        private static readonly Type ElevatorSystemType = AccessTools.TypeByName(OfficeElevatorTypeName);
        private static readonly PropertyInfo ElevatorSystemProperty = AccessTools.Property(ElevatorSystemType, OfficeSystemPropertyName);
        private static readonly FieldInfo ElevatorInsertedField = AccessTools.Field(ElevatorSystemType, OfficeInsertedFieldName);
        private static readonly FieldInfo ElevatorLungParentField = AccessTools.Field(ElevatorSystemType, OfficeLungParentFieldName);

        public string RuleId => "lc_office";

        public string DisplayName => "LC_Office";

        public bool Matches(ValidationContext context)
        {
            if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                return false;
            }

            // Metadata is checked first. Any of the three strings containing the interior's name,
            // or just "office", is enough to match.
            if (context.LllContext.IsLoaded &&
                    (MatchesOfficeString(context.LllContext.DungeonModName) ||
                     MatchesOfficeString(context.LllContext.DungeonUniqueId) ||
                     MatchesOfficeString(context.LllContext.DungeonName)))
            {
                return true;
            }

            // When an apparatus item is found, the match is decided by it. Otherwise the elevator
            // system must lie inside the current dungeon hierarchy.
            if (TryFindOfficeItemRoot(context, out var officeRoot))
            {
                return officeRoot != null;
            }

            return TryGetElevatorSystemComponent(out var elevatorSystem) &&
                   elevatorSystem != null &&
                   context.IsInDungeonHierarchy(elevatorSystem.transform);
        }

        public CustomApparatusDetectionResult DetectCustomApparatus(ValidationContext context)
        {
            // The elevator marker wins, so a dungeon containing both the elevator and an office
            // item reports the elevator as its apparatus root.
            if (TryGetElevatorSystemComponent(out var elevatorSystem) &&
                elevatorSystem != null &&
                context.IsInDungeonHierarchy(elevatorSystem.transform))
            {
                return new CustomApparatusDetectionResult(
                    true,
                    "active LC_Office elevator system marker found",
                    elevatorSystem.transform,
                    elevatorSystem.name);
            }

            if (TryFindOfficeItemRoot(context, out var officeRoot) && officeRoot != null)
            {
                return new CustomApparatusDetectionResult(
                    true,
                    "LC_Office apparatus item found in dungeon",
                    officeRoot,
                    officeRoot.name);
            }

            return new CustomApparatusDetectionResult(false, "no LC_Office custom apparatus markers found", null, null);
        }

        public bool IsCustomControlledLungProp(ValidationContext context, LungProp lungProp)
        {
            // An item identified as an office apparatus counts no matter where it sits.
            if (IsOfficeApparatusItem(lungProp.itemProperties))
            {
                return true;
            }

            if (!TryGetElevatorSystemComponent(out var elevatorSystem))
            {
                return false;
            }

            // Otherwise the prop counts if it is the elevator's inserted object, a child of its
            // lung parent, or close to that parent. For example, a prop 1.2 units from the lung
            // parent but not parented to it passes the 1.5-unit distance test.
            if (ElevatorInsertedField?.GetValue(elevatorSystem) is LungProp insertedLungProp &&
                ReferenceEquals(insertedLungProp, lungProp))
            {
                return true;
            }

            if (ElevatorLungParentField?.GetValue(elevatorSystem) is Transform lungParent)
            {
                if (lungProp.transform.IsChildOf(lungParent))
                {
                    return true;
                }

                if (Vector3.Distance(lungProp.transform.position, lungParent.position) <= 1.5f)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetElevatorSystemComponent(out Component elevatorSystem)
        {
            elevatorSystem = null;

            // A null result or a value that is not a Component means no elevator system is found.
            if (ElevatorSystemProperty?.GetValue(null) is not Component componentValue)
            {
                return false;
            }

            // A component whose scene is invalid, such as one on a prefab asset, does not belong
            // to a loaded scene, so it is rejected.
            if (!componentValue.gameObject.scene.IsValid())
            {
                return false;
            }

            elevatorSystem = componentValue;
            return true;
        }

        private static bool TryFindOfficeItemRoot(ValidationContext context, out Transform officeRoot)
        {
            // LungProps are searched before other grabbables, and the first match in enumeration
            // order is returned.
            foreach (var lungProp in context.FindDungeonComponents<LungProp>())
            {
                if (IsOfficeApparatusItem(lungProp.itemProperties))
                {
                    officeRoot = lungProp.transform;
                    return true;
                }
            }

            foreach (var grabbable in context.FindDungeonComponents<GrabbableObject>())
            {
                if (IsOfficeApparatusItem(grabbable.itemProperties))
                {
                    officeRoot = grabbable.transform;
                    return true;
                }
            }

            officeRoot = null;
            return false;
        }

        /// <summary>
        /// First requires "apparatus" in the item name or the asset name. It then accepts "office"
        /// or "upturned" in those names, or level-loader metadata that names the interior. For
        /// example, item "Apparatus" with asset "OfficeApparatus" passes on names alone, while
        /// asset "LungApparatus" passes only through metadata.
        /// </summary>
        private static bool IsOfficeApparatusItem(Item item)
        {
            if (item == null)
            {
                return false;
            }

            // Null names become empty so that the Contains calls below cannot throw.
            var itemName = item.itemName ?? string.Empty;
            var objectName = item.name ?? string.Empty;
            if (!itemName.Contains("apparatus", StringComparison.OrdinalIgnoreCase) &&
                !objectName.Contains("apparatus", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (itemName.Contains("office", StringComparison.OrdinalIgnoreCase) ||
                objectName.Contains("office", StringComparison.OrdinalIgnoreCase) ||
                objectName.Contains("upturned", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (LllReflection.TryGetExtendedItemMetadata(item, out var modName, out var uniqueId))
            {
                return MatchesOfficeString(modName) || MatchesOfficeString(uniqueId);
            }

            return false;
        }

        /// <summary>
        /// The test is case-insensitive and matches substrings, so any value containing "office"
        /// anywhere matches. A null or blank value never matches.
        /// </summary>
        private static bool MatchesOfficeString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.Contains(OfficeModName, StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("office", StringComparison.OrdinalIgnoreCase);
        }
    }
}
