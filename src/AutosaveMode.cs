using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace LocalDeposit;

/// <summary>
/// Autosave behavior: redeposit items after saving, or leave them restored.
/// </summary>
internal enum AutosaveMode
{
    RestoreSaveRedeposit,
    RestoreOnly,
}
