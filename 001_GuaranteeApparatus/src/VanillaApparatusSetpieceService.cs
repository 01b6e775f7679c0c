/*
 * Holds the data types and helper components for a vanilla apparatus setpiece. The descriptor
 * carries a target dock position and rotation, and the template ties a prefab to its source tile,
 * machine paths, score and key. The result holds a spawned instance with its dock transforms.
 * GuaranteeApparatusSetpieceMarker tags objects with a string key, and
 * GuaranteeApparatusPendingSetpieceResolver polls
 * VanillaApparatusSetpieceService.TryResolvePending.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace GuaranteeApparatus;

/// <summary>
/// Read-only value pairing a dock target position and root rotation with the flow, tile and path
/// names it came from.
/// </summary>
internal readonly struct VanillaApparatusSetpieceDescriptor
{
    public VanillaApparatusSetpieceDescriptor(
        string sourceFlowName,
        string tilePrefabName,
        string machineRootPath,
        string dockPath,
        Vector3 targetDockPosition,
        Quaternion rootRotation)
    {
        SourceFlowName = sourceFlowName;
        TilePrefabName = tilePrefabName;
        MachineRootPath = machineRootPath;
        DockPath = dockPath;
        TargetDockPosition = targetDockPosition;
        RootRotation = rootRotation;
    }

    public string SourceFlowName { get; }
    public string TilePrefabName { get; }
    public string MachineRootPath { get; }
    public string DockPath { get; }
    public Vector3 TargetDockPosition { get; }
    public Quaternion RootRotation { get; }
}

/// <summary>
/// Tags a GameObject with a string key; SetpieceKey defaults to empty rather than null.
/// </summary>
internal sealed class GuaranteeApparatusSetpieceMarker : MonoBehaviour
{
    public string SetpieceKey = string.Empty;
}

internal sealed class GuaranteeApparatusPendingSetpieceResolver : MonoBehaviour
{
    /// <summary>
    /// Unity calls Update every frame while this component is enabled, so TryResolvePending is
    /// polled once per frame for as long as the resolver is active.
    /// </summary>
    private void Update()
    {
        VanillaApparatusSetpieceService.TryResolvePending();
    }
}

/// <summary>
/// Immutable after construction: every property is get-only and is set only here.
/// </summary>
internal sealed class VanillaApparatusSetpieceTemplate
{
    public VanillaApparatusSetpieceTemplate(
        GameObject rootPrefab,
        string sourceFlowName,
        string tilePrefabName,
        string machineRootPath,
        string dockPath,
        int score,
        string stableKey)
    {
        RootPrefab = rootPrefab;
        SourceFlowName = sourceFlowName;
        TilePrefabName = tilePrefabName;
        MachineRootPath = machineRootPath;
        DockPath = dockPath;
        Score = score;
        StableKey = stableKey;
    }

    public GameObject RootPrefab { get; }
    public string SourceFlowName { get; }
    public string TilePrefabName { get; }
    public string MachineRootPath { get; }
    public string DockPath { get; }
    public int Score { get; }
    public string StableKey { get; }
}

internal readonly struct VanillaApparatusSetpieceResult
{
    public VanillaApparatusSetpieceResult(
        GameObject instanceRoot,
        Transform dockAnchor,
        Transform dockVisualRoot,
        string sourceFlowName,
        string tilePrefabName,
        string machineRootPath)
    {
        InstanceRoot = instanceRoot;
        DockAnchor = dockAnchor;
        DockVisualRoot = dockVisualRoot;
        // Position and rotation are copied from dockAnchor when the result is built, so they keep
        // that pose even if the anchor moves later; dockAnchor must not be null or this throws.
        DockPosition = dockAnchor.position;
        DockRotation = dockAnchor.rotation;
        SourceFlowName = sourceFlowName;
        TilePrefabName = tilePrefabName;
        MachineRootPath = machineRootPath;
    }

    public GameObject InstanceRoot { get; }
    public Transform DockAnchor { get; }
    public Transform DockVisualRoot { get; }
    public Vector3 DockPosition { get; }
    public Quaternion DockRotation { get; }
    public string SourceFlowName { get; }
    public string TilePrefabName { get; }
    public string MachineRootPath { get; }
}
