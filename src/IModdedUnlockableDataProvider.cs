/*
 * Declares the read-only data one modded unlockable exposes: its identifiers, name and description
 * tokens, sprite, prerequisite and the two text callbacks.
 */
using RoR2;
using System;
using UnityEngine;

namespace KatarinaMod.Modules
{
    internal interface IModdedUnlockableDataProvider
    {
        string AchievementDescToken { get; }
        string AchievementIdentifier { get; }
        string AchievementNameToken { get; }
        Func<string> GetHowToUnlock { get; }
        Func<string> GetUnlocked { get; }
        string PrerequisiteUnlockableIdentifier { get; }
        Sprite Sprite { get; }
        string UnlockableIdentifier { get; }
        string UnlockableNameToken { get; }
    }
}
