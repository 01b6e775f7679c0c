/*
 * Reads the level-loader plugin's state without a compile-time reference. Each type and member is
 * resolved by name once, and each read tolerates a missing member or a throwing getter by yielding
 * null. Capture builds an LllContext for the current dungeon and records in MetadataUnreliable
 * whether any read failed. TryGetExtendedItemMetadata and IsVanillaItem classify a single Item
 * through the loader's item dictionary.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace GuaranteeApparatus
{
    internal static class LllReflection
    {
        private const string LllGuid = "imabatby.lethallevelloader";

        private static readonly Type DungeonManagerType = AccessTools.TypeByName("LethalLevelLoader.DungeonManager");
        private static readonly Type LevelManagerType = AccessTools.TypeByName("LethalLevelLoader.LevelManager");
        private static readonly Type PatchedContentType = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
        private static readonly Type ExtendedContentType = AccessTools.TypeByName("LethalLevelLoader.ExtendedContent");
        private static readonly Type ExtendedDungeonFlowType = AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlow");

        private static readonly PropertyInfo CurrentExtendedDungeonProperty =
            AccessTools.Property(DungeonManagerType, "CurrentExtendedDungeonFlow");
        private static readonly PropertyInfo CurrentExtendedLevelProperty =
            AccessTools.Property(LevelManagerType, "CurrentExtendedLevel");
        private static readonly PropertyInfo VanillaExtendedDungeonFlowsProperty =
            AccessTools.Property(PatchedContentType, "VanillaExtendedDungeonFlows");
        private static readonly PropertyInfo VanillaModProperty =
            AccessTools.Property(PatchedContentType, "VanillaMod");
        private static readonly FieldInfo ExtendedItemDictionaryField =
            AccessTools.Field(PatchedContentType, "ExtendedItemDictionary");
        private static readonly PropertyInfo ModNameProperty =
            AccessTools.Property(ExtendedContentType, "ModName");
        private static readonly PropertyInfo AuthorNameProperty =
            AccessTools.Property(ExtendedContentType, "AuthorName");
        private static readonly PropertyInfo UniqueIdentificationNameProperty =
            AccessTools.Property(ExtendedContentType, "UniqueIdentificationName");
        private static readonly PropertyInfo DungeonNameProperty =
            AccessTools.Property(ExtendedDungeonFlowType, "DungeonName");

        /// <summary>
        /// Only the plugin registration and two types are checked here. Other members may still be
        /// null, and TryGetPropertyValue turns such a member into a null result and an unreliable
        /// flag.
        /// </summary>
        public static bool IsLoaded =>
            Chainloader.PluginInfos.ContainsKey(LllGuid) && DungeonManagerType != null && PatchedContentType != null;

        public static LllContext Capture()
        {
            if (!IsLoaded)
            {
                return new LllContext { IsLoaded = false };
            }

            // All six reads share this flag by ref, so one failed read marks the whole snapshot
            // unreliable.
            var unreliable = false;
            var currentDungeon = TryGetPropertyValue(null, CurrentExtendedDungeonProperty, "CurrentExtendedDungeonProperty", ref unreliable);
            var currentLevel = TryGetPropertyValue(null, CurrentExtendedLevelProperty, "CurrentExtendedLevelProperty", ref unreliable);

            // For an instance property, a null current dungeon makes GetValue throw. Each such
            // read is caught, returns null and sets the flag.
            var modName = GetContentString(currentDungeon, ModNameProperty, "ModNameProperty", ref unreliable);
            var authorName = GetContentString(currentDungeon, AuthorNameProperty, "AuthorNameProperty", ref unreliable);
            var uniqueId = GetContentString(currentDungeon, UniqueIdentificationNameProperty, "UniqueIdentificationNameProperty", ref unreliable);
            var dungeonName = GetContentString(currentDungeon, DungeonNameProperty, "DungeonNameProperty", ref unreliable);

            // The custom-dungeon flag is computed only from a fully reliable capture. After any
            // failed read it stays false.
            return new LllContext
            {
                IsLoaded = true,
                MetadataUnreliable = unreliable,
                CurrentExtendedDungeon = currentDungeon,
                CurrentExtendedLevel = currentLevel,
                CurrentExtendedDungeonIsCustom = !unreliable && IsCustomExtendedDungeon(currentDungeon),
                DungeonModName = modName,
                DungeonAuthorName = authorName,
                DungeonUniqueId = uniqueId,
                DungeonName = dungeonName
            };
        }

        /// <summary>
        /// Returns true once the item has a non-null dictionary entry, even if both strings then
        /// come back null. The local unreliable flag is discarded.
        /// </summary>
        public static bool TryGetExtendedItemMetadata(Item item, out string modName, out string uniqueId)
        {
            modName = null;
            uniqueId = null;

            if (!IsLoaded || item == null || ExtendedItemDictionaryField == null)
            {
                return false;
            }

            object dictionaryObject;
            try
            {
                dictionaryObject = ExtendedItemDictionaryField.GetValue(null);
            }
            catch
            {
                return false;
            }

            // The field must hold an IDictionary that has the item as a key. Any other shape is
            // treated as unclassified.
            if (dictionaryObject is not IDictionary dictionary || !dictionary.Contains(item))
            {
                return false;
            }

            var extendedItem = dictionary[item];
            if (extendedItem == null)
            {
                return false;
            }

            var unreliable = false;
            modName = GetContentString(extendedItem, ModNameProperty, "ModNameProperty", ref unreliable);
            uniqueId = GetContentString(extendedItem, UniqueIdentificationNameProperty, "UniqueIdentificationNameProperty", ref unreliable);
            return true;
        }

        public static bool IsVanillaItem(Item item)
        {
            if (item == null)
            {
                return false;
            }

            if (!TryGetExtendedItemMetadata(item, out var modName, out _))
            {
                // If LLL doesn't classify the item, treat it as vanilla.
                return true;
            }

            // For a classified item, vanilla means its mod name equals the loader's vanilla mod
            // name, ignoring case, so "Abc" matches "abc". If the vanilla name is blank or
            // unreadable, the item is not vanilla.
            var vanillaModName = GetVanillaModName();
            return !string.IsNullOrWhiteSpace(vanillaModName) &&
                   string.Equals(modName, vanillaModName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A dungeon is custom only when the vanilla flow list can be read and none of its entries
        /// is the same object. A null dungeon, a missing list or a failed enumeration all return
        /// false, so any doubt counts as vanilla.
        /// </summary>
        private static bool IsCustomExtendedDungeon(object currentExtendedDungeon)
        {
            if (currentExtendedDungeon == null || VanillaExtendedDungeonFlowsProperty == null)
            {
                return false;
            }

            var unreliable = false;
            if (TryGetPropertyValue(null, VanillaExtendedDungeonFlowsProperty, "VanillaExtendedDungeonFlowsProperty", ref unreliable) is not IEnumerable enumerable)
            {
                return false;
            }

            try
            {
                foreach (var entry in enumerable)
                {
                    if (ReferenceEquals(entry, currentExtendedDungeon))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private static string GetVanillaModName()
        {
            var unreliable = false;
            var vanillaMod = TryGetPropertyValue(null, VanillaModProperty, "VanillaModProperty", ref unreliable);
            // ModName is looked up on the runtime type of the object returned. A failed lookup
            // ends in a null name through GetContentString.
            var vanillaModNameProperty = AccessTools.Property(vanillaMod?.GetType(), "ModName");
            return GetContentString(vanillaMod, vanillaModNameProperty, "VanillaMod.ModName", ref unreliable);
        }

        private static string GetContentString(
            object instance,
            PropertyInfo property,
            string propertyName,
            ref bool metadataUnreliable)
        {
            // A value of any type other than string becomes null through the as cast.
            return TryGetPropertyValue(instance, property, propertyName, ref metadataUnreliable) as string;
        }

        private static object TryGetPropertyValue(
            object instance,
            PropertyInfo property,
            string propertyName,
            ref bool metadataUnreliable)
        {
            // A missing member marks the metadata unreliable just as a throwing getter does. Only
            // getter failures are logged, and only when verbose logging is on.
            if (property == null)
            {
                metadataUnreliable = true;
                return null;
            }

            try
            {
                return property.GetValue(instance);
            }
            catch
            {
                metadataUnreliable = true;
                GuaranteeApparatusPlugin.Verbose($"LLL reflection failed while reading '{propertyName}'.");
                return null;
            }
        }
    }
}
