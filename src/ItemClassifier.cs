/*
 * Sorts a held item into one ItemKind by fetching its child components, inactive ones included,
 * and testing them in a fixed priority order. It then sets the kind to ItemKind.None when that
 * kind's config toggle is off. The fetched handles are kept on an ItemInfo so callers reuse them
 * without searching again. A separate helper measures how far a prefab's area effects reach and
 * whether any of them heals, caching each result by instance id up to a fixed count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction;

// Strongly-typed projections of a held item's child components, so consumers
// work with a named field.
internal sealed class ItemInfo {
    internal Item Item;
    /// <summary>
    /// Stays at its default value when no branch in Classify matches, and is set to ItemKind.None
    /// there when the matched kind is disabled in config.
    /// </summary>
    internal ItemKind Kind;

    internal MagicBean MagicBean;
    /// <summary>
    /// Filled only when the item classifies as MagicBean, from the bean's plantPrefab.
    /// </summary>
    internal MagicBeanVine BeanVinePrefab;

    internal CloudFungus CloudFungus;
    internal ShelfShroom ShelfShroom;
    internal Peak.WarpOnThrow Warp;

    internal Dynamite Dynamite;
    internal RopeShooter RopeShooter;
    internal VineShooter VineShooter;
    internal Breakable Breakable;

    internal Peak.Action_RaycastSpawnSomething RaycastSpawn;
    internal Action_RaycastDart RaycastDart;

    internal Backpack Backpack;
}

// Resolves an Item into its category and the component handles the rest of the
// plugin needs. The typed fetch happens once here.
internal static class ItemClassifier {
    internal static ItemInfo Classify(Item item) {
        ItemInfo info = new ItemInfo { Item = item };
        // A null item comes back with every handle null and Kind at its default.
        if (item == null) return info;

        // Passing true includes inactive children, so components on disabled child objects still
        // count.
        info.MagicBean = item.GetComponentInChildren<MagicBean>(true);
        info.CloudFungus = item.GetComponentInChildren<CloudFungus>(true);
        info.ShelfShroom = item.GetComponentInChildren<ShelfShroom>(true);
        info.Warp = item.GetComponentInChildren<Peak.WarpOnThrow>(true);
        info.Dynamite = item.GetComponentInChildren<Dynamite>(true);
        info.RopeShooter = item.GetComponentInChildren<RopeShooter>(true);
        info.VineShooter = item.GetComponentInChildren<VineShooter>(true);
        info.Breakable = item.GetComponentInChildren<Breakable>(true);
        info.RaycastSpawn = item.GetComponentInChildren<Peak.Action_RaycastSpawnSomething>(true);
        info.RaycastDart = item.GetComponentInChildren<Action_RaycastDart>(true);
        info.Backpack = item.GetComponentInChildren<Backpack>(true);

        // Kept local because it only feeds the Bouncing branch below.
        Basketball basketball = item.GetComponentInChildren<Basketball>(true);
        // Falls back to an empty string so the Contains checks never receive null.
        string prefabName = GameUtil.PrefabNameOf(item) ?? string.Empty;

        // The first matching branch wins, so order decides overlaps: an item with both Dynamite
        // and a Breakable that breaks on collision is classed Dynamite, never GenericBreakable.
        if (info.MagicBean != null) {
            info.Kind = ItemKind.MagicBean;
            info.BeanVinePrefab = info.MagicBean.plantPrefab;
        } else if (info.RopeShooter != null) {
            info.Kind = ItemKind.RopeCannon;
        } else if (info.VineShooter != null) {
            info.Kind = ItemKind.ChainLauncher;
        } else if (info.Dynamite != null) {
            info.Kind = ItemKind.Dynamite;
        } else if (info.Warp != null) {
            info.Kind = ItemKind.WarpFungus;
        } else if (info.ShelfShroom != null) {
            // Name checks ignore case, and the Heal/Remedy test runs before Bounce, so a name
            // containing both words resolves to RemedyFungus.
            if (Contains(prefabName, "Heal") || Contains(prefabName, "Remedy")) info.Kind = ItemKind.RemedyFungus;
            else if (Contains(prefabName, "Bounce")) info.Kind = ItemKind.BounceFungus;
            else info.Kind = ItemKind.ShelfFungus;
        } else if (info.CloudFungus != null) {
            info.Kind = ItemKind.CloudFungus;
        } else if (info.RaycastSpawn != null || info.RaycastDart != null) {
            info.Kind = ItemKind.Launcher;
        } else if (info.Breakable != null && info.Breakable.breakOnCollision) {
            info.Kind = ItemKind.GenericBreakable;
        } else if (HasImpactEffect(item)) {
            info.Kind = ItemKind.GenericImpact;
        } else if (basketball != null) {
            info.Kind = ItemKind.Bouncing;
        } else if (IsThrowableBackpack(info.Backpack, prefabName)) {
            info.Kind = ItemKind.Bouncing;
        } else if (HasNoImpactEffect(item, Contains(prefabName, "berry"))) {
            info.Kind = ItemKind.NoImpactEffect;
        }

        // Disabled kinds collapse to None, so callers see them exactly like unrecognized items.
        if (info.Kind != ItemKind.None && !IsEnabled(info.Kind)) info.Kind = ItemKind.None;
        return info;
    }

    /// <summary>
    /// Maps each kind to its config toggle. The four generic kinds share one toggle, and any other
    /// value, None included, reports false.
    /// </summary>
    private static bool IsEnabled(ItemKind kind) {
        switch (kind) {
            case ItemKind.MagicBean: return Cfg.EnableMagicBean.Value;
            case ItemKind.CloudFungus: return Cfg.EnableCloudFungus.Value;
            case ItemKind.BounceFungus: return Cfg.EnableBounceFungus.Value;
            case ItemKind.ShelfFungus: return Cfg.EnableShelfFungus.Value;
            case ItemKind.WarpFungus: return Cfg.EnableWarpFungus.Value;
            case ItemKind.RemedyFungus: return Cfg.EnableRemedyFungus.Value;
            case ItemKind.Dynamite: return Cfg.EnableDynamite.Value;
            case ItemKind.RopeCannon: return Cfg.EnableRopeCannon.Value;
            case ItemKind.ChainLauncher: return Cfg.EnableChainLauncher.Value;
            case ItemKind.Launcher: return Cfg.EnableLaunchers.Value;
            case ItemKind.GenericBreakable:
            case ItemKind.GenericImpact:
            case ItemKind.NoImpactEffect:
            case ItemKind.Bouncing: return Cfg.EnableGenericThrowables.Value;
            default: return false;
        }
    }

    /// <summary>
    /// Counts as an impact item only when a Snowball component is present.
    /// </summary>
    private static bool HasImpactEffect(Item item) => item.GetComponentInChildren<Snowball>(true) != null;

    /// <summary>
    /// Returns on the first matching component. EventOnItemCollision counts only when the prefab
    /// name does not contain "berry".
    /// </summary>
    private static bool HasNoImpactEffect(Item item, bool isBerry) {
        foreach (var mb in item.GetComponentsInChildren<MonoBehaviour>(true)) {
            if (mb is StickyItemComponent
                || mb is KnockOutPlayerOnImpact
                || mb is Mandrake
                || mb is Beehive
                || mb is ChessStabilizer)
                return true;
            if (mb is EventOnItemCollision && !isBerry) return true;
        }
        return false;
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test. For example, "BounceShroom" contains "bounce".
    /// </summary>
    private static bool Contains(string source, string value) =>
        source.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// A Large or Fanny backpack type qualifies by itself. Any other backpack qualifies only when
    /// its prefab name contains "backpack" or "fanny".
    /// </summary>
    private static bool IsThrowableBackpack(Backpack backpack, string prefabName) {
        if (backpack == null) return false;
        BackpackSlot.BackpackType type = backpack.backpackType;
        if (type == BackpackSlot.BackpackType.Large || type == BackpackSlot.BackpackType.Fanny) return true;
        return Contains(prefabName, "backpack") || Contains(prefabName, "fanny");
    }

    // Bounding radius of everything a prefab can emit (AOE range with falloff,
    // StatusEmitter aura). isHeal is true when any effect restores.
    // Cached by prefab instance id, so the component scan runs once per prefab.
    private static readonly Dictionary<int, EffectRadiusEntry> EffectRadiusCache = new();

    private struct EffectRadiusEntry {
        internal float Radius;
        internal bool IsHeal;
        /// <summary>
        /// Stored so that a cached id whose object now has a different name misses the cache and is
        /// rescanned.
        /// </summary>
        internal string PrefabName;
    }

    internal static float GetEffectRadius(GameObject prefab, out bool isHeal) {
        isHeal = false;
        if (prefab == null) return 0f;

        int id = prefab.GetInstanceID();
        string name = prefab.name;
        // A hit needs both the same instance id and the same name.
        if (EffectRadiusCache.TryGetValue(id, out EffectRadiusEntry cached) && cached.PrefabName == name) {
            isHeal = cached.IsHeal;
            return cached.Radius;
        }

        float radius = 0f;
        foreach (var aoe in prefab.GetComponentsInChildren<AOE>(true)) {
            if (aoe == null) continue;
            float r = aoe.range;
            // Shrinks the range by the falloff curve. With range 10, minFactor 0.25 and factorPow
            // 2, 0.25^(1/2) = 0.5, so r = 10 × (1 − 0.5) = 5. When ignoreFactor is set, minFactor
            // lies outside (0, 1), or factorPow is at most 0.001, r stays at the full range.
            if (!aoe.ignoreFactor && aoe.minFactor > 0f && aoe.minFactor < 1f && aoe.factorPow > 0.001f)
                r = aoe.range * (1f - Mathf.Pow(aoe.minFactor, 1f / aoe.factorPow));
            if (r > radius) radius = r;
            // A negative status amount marks the effect as healing. The radius is the largest
            // reach across all AOEs and emitters.
            if (aoe.statusAmount < 0f) isHeal = true;
        }

        foreach (var emitter in prefab.GetComponentsInChildren<StatusEmitter>(true)) {
            if (emitter == null) continue;
            // Reach includes the fade band: radius 3 with outerFade 1.5 gives 4.5.
            float r = emitter.radius + emitter.outerFade;
            if (r > radius) radius = r;
            if (emitter.amount < 0f) isHeal = true;
        }

        // At the limit the whole cache is emptied at once instead of evicting single entries,
        // which keeps its size bounded by EffectRadiusCacheLimit.
        if (EffectRadiusCache.Count >= EffectRadiusCacheLimit) EffectRadiusCache.Clear();
        EffectRadiusCache[id] = new EffectRadiusEntry { Radius = radius, IsHeal = isHeal, PrefabName = name };
        return radius;
    }

    private const int EffectRadiusCacheLimit = 256;
}
