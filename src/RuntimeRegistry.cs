/*
 * Holds static sets of live enemy bullets, player bullets, enemies, bosses and bomb waves, one set
 * per kind. Callers add and remove entries through the Register and Unregister overloads, and
 * other code reads each set through its enumerable view.
 */
using System.Collections.Generic;
using UnityEngine;

public static class RuntimeRegistry
{
    private static readonly HashSet<EnemyBullet> enemyBullets = new HashSet<EnemyBullet>();
    private static readonly HashSet<Bullet> playerBullets = new HashSet<Bullet>();
    private static readonly HashSet<EnemyBase> enemies = new HashSet<EnemyBase>();
    private static readonly HashSet<BossHealth> bosses = new HashSet<BossHealth>();
    private static readonly HashSet<BombWave> bombWaves = new HashSet<BombWave>();

    /// <summary>
    /// These views return the live sets, so calling Register or Unregister for the same kind while
    /// iterating its view makes the enumerator throw InvalidOperationException.
    /// </summary>
    public static IEnumerable<EnemyBullet> EnemyBullets => enemyBullets;
    public static IEnumerable<Bullet> PlayerBullets => playerBullets;
    public static IEnumerable<EnemyBase> Enemies => enemies;
    public static IEnumerable<BossHealth> Bosses => bosses;
    public static IEnumerable<BombWave> BombWaves => bombWaves;

    /// <summary>
    /// Null is ignored in every overload; because each store is a HashSet, registering twice keeps
    /// one entry and unregistering an absent object does nothing.
    /// </summary>
    public static void Register(EnemyBullet b) { if (b != null) enemyBullets.Add(b); }
    public static void Unregister(EnemyBullet b) { if (b != null) enemyBullets.Remove(b); }

    public static void Register(Bullet b) { if (b != null) playerBullets.Add(b); }
    public static void Unregister(Bullet b) { if (b != null) playerBullets.Remove(b); }

    public static void Register(EnemyBase e) { if (e != null) enemies.Add(e); }
    public static void Unregister(EnemyBase e) { if (e != null) enemies.Remove(e); }

    public static void Register(BossHealth b) { if (b != null) bosses.Add(b); }
    public static void Unregister(BossHealth b) { if (b != null) bosses.Remove(b); }

    public static void Register(BombWave w) { if (w != null) bombWaves.Add(w); }
    public static void Unregister(BombWave w) { if (w != null) bombWaves.Remove(w); }
}
