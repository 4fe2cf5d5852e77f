// Stand-in for the game's world objects that 003's profiler times or tells apart: smelters,
// fires, beehives, plants and pickables (their update methods, by name) and the kinds of object
// a renderer can belong to (logs, rocks, terrain edits).
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    public void UpdateSmelter() { }
}

public partial class Fireplace : MonoBehaviour
{
    public void UpdateFireplace() { }
}

public partial class Beehive : MonoBehaviour
{
    public void UpdateBees() { }
}

public partial class SlowUpdate : MonoBehaviour
{
    public virtual void SUpdate() { }
}

public partial class Plant : SlowUpdate
{
    public override void SUpdate() { }
}

public partial class Pickable : MonoBehaviour
{
    public void UpdateRespawn() { }
}

public partial class TreeLog : MonoBehaviour { }

public partial class Destructible : MonoBehaviour { }

public partial class TerrainComp : MonoBehaviour { }
