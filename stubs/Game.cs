// Stand-in for the game's own classes that the plugin patches and looks up; their real code can't
// be had here.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyAI : MonoBehaviour
{
    /// <summary>
    /// Does nothing of its own; kept from being inlined, so the patch on it always runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() { }
}

public class FlowermanAI : EnemyAI { }
public class SpringManAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
public class CentipedeAI : EnemyAI { }

public class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab;
}
