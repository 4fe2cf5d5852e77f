// Stand-in for what a creature's death and the natural spawning look like to 006: CharacterDrop's
// drop list, the spawn systems with their spawn lists, the summoning components, world events, the
// biome under a point, and the keys read through ZInput.
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>Rolls each drop; stars multiply the amount of drops that scale with level.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
}

public partial class SpawnSystem : MonoBehaviour
{
    [System.Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public string m_requiredPersistentEvent = "";
    }

    private static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public partial class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
}

public partial class TriggerSpawner : MonoBehaviour
{
    public GameObject[] m_creaturePrefabs = new GameObject[0];
}

public partial class MonsterAI : BaseAI
{
    private bool m_eventCreature;

    public bool IsEventCreature() => m_eventCreature;
}

/// <summary>A running world event: its name and the area it covers.</summary>
public partial class PersistentEvent
{
    public string m_name = "";
    public Vector3 m_pos;
    public float m_radius = 96f;
}

public partial class PersistentEventSystem : MonoBehaviour
{
    private static PersistentEventSystem m_instance;
    public static PersistentEventSystem instance => m_instance;

    public List<PersistentEvent> m_activeEvents = new List<PersistentEvent>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public PersistentEvent GetActiveEvent(Vector3 point)
    {
        foreach (PersistentEvent e in m_activeEvents)
            if (Utils.DistanceXZ(e.m_pos, point) <= e.m_radius) return e;
        return null;
    }
}

public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The biome of the heightmap under the point, None where there is none.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h == null) continue;
            Vector3 c = h.transform.position;
            // Here each heightmap reports one fixed biome for the whole square around its centre.
            // The game's heightmap works out the biome at the point itself, so a tile on a border
            // can give different biomes at different points.
            if (Mathf.Abs(point.x - c.x) <= h.m_width / 2f && Mathf.Abs(point.z - c.z) <= h.m_width / 2f) return h.m_biome;
        }
        return Biome.None;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_attackers = "attackers".GetStableHashCode();
}

public static partial class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}
