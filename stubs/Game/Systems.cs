// Stand-in for the game's per-frame systems that 003's profiler times (what it hooks by name):
// Game, EnvMan, Minimap, Hud, GameCamera, RandEventSystem, SpawnSystem and ClutterSystem. Their frame work is
// the game's own and has no effect here, so the bodies are empty.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public void Update() { }
    public void FixedUpdate() { }
}

public partial class EnvMan : MonoBehaviour
{
    public void Update() { }
    public void FixedUpdate() { }
}

public partial class Minimap : MonoBehaviour
{
    public void Update() { }
}

public partial class Hud : MonoBehaviour
{
    public void Update() { }
    public void LateUpdate() { }
}

public partial class GameCamera : MonoBehaviour
{
    public void LateUpdate() { }
}

public partial class RandEventSystem : MonoBehaviour
{
    public void FixedUpdate() { }
}

public partial class SpawnSystem : MonoBehaviour
{
    public void UpdateSpawning() { }
}

public partial class ClutterSystem : MonoBehaviour
{
    public void LateUpdate() { }
}
