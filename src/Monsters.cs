/*
 * Maps each monster key to the AI component type that identifies it and to the display name used
 * as its config label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChristmasMonsters;

internal static class Monsters
{
    /// <summary>
    /// Dresser.KeyOf tests enemies against these types, and each key also names the .xacc file that
    /// Load reads.
    /// </summary>
    internal static readonly Dictionary<string, Type> Map = new()
    {
        { "bracken",  typeof(FlowermanAI) },
        { "coilhead", typeof(SpringManAI) },
        { "hoarder",  typeof(HoarderBugAI) },
        { "jester",   typeof(JesterAI) },
        { "thumper",  typeof(CrawlerAI) },
        { "flea",     typeof(CentipedeAI) },
    };

    internal static readonly Dictionary<string, string> Names = new()
    {
        { "bracken",  "Poinsettia Bracken" },
        { "coilhead", "Candy-Cane Coil-Head" },
        { "hoarder",  "Present Hoarder (Hoarding Bug)" },
        { "jester",   "Gift-Box Jester" },
        { "thumper",  "Reindeer Thumper" },
        { "flea",     "Garland Snare Flea" },
    };

    /// <summary>
    /// Searches all loaded EnemyType assets for one whose prefab has a component of type t on
    /// itself or any child, and returns null if none does.
    /// </summary>
    internal static EnemyType FindType(Type t) =>
        Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(x => x != null && x.enemyPrefab != null && x.enemyPrefab.GetComponentInChildren(t, true) != null);
}
