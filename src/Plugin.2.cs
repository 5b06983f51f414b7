/*
 * Declares the plain integer codes and enum that the add-on's other code compares against, with no
 * logic of its own.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TruckItemTerminal
{
    /// <summary>
    /// Values run 0 to 7, so None is also what an unset int field already holds.
    /// </summary>
    internal static class Msg
    {
        internal const int None = 0, Spawning = 1, Stowed = 2, Nothing = 3,
                            Kept = 4, WrongPlace = 5, ReadOnly = 6, Saved = 7;
    }

    /// <summary>
    /// Each value from 0 to 8 is distinct, so one int names one operation.
    /// </summary>
    internal static class Op
    {
        internal const int State = 0, Live = 1, Target = 2, SpawnAll = 3,
                           StowAll = 4, TargetFromLive = 5, TargetAll = 6, TargetNone = 7,
                           Destination = 8;
    }

    /// <summary>
    /// Auto is the first member, so it is this enum's default value.
    /// </summary>
    public enum UiLanguage { Auto, Deutsch, English }
}
