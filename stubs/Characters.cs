// Stand-in for the game's characters: the player walking from the stick, an AI walking its navmesh path, the
// follower's wander state, the camera, and the Conjure skill with mana and quick slots. Only the members the
// plug-in calls and what makes them work. Not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Characters move through Move, which slides round other bodies and steps only where World.Current
/// lets them stand; LocalCharacterControl steers that from the stick input along the camera's
/// heading, and CharacterAI along a navmesh path that AISWander keeps aiming at its followed
/// transform. Conjure works only after a call order: GiveManaPoint, RestoreAllVitals,
/// ReceiveSkillReward(Conjure), SetQuickSlot, then QuickSlotInput. It costs 25 mana, so two mana
/// points are needed (2 × 20 = 40). It then makes, through Create, a follower 1.5 m behind the
/// caster, which CharacterManager lists like every character Create makes.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits }

    public const float Speed = 3f;

    public string Name { get; set; }
    public string UID { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 12);
    public Factions Faction { get; set; }
    public bool Alive { get; set; } = true;
    public bool Invincible { get; set; }
    public Vector2 AnimMove { get; internal set; }
    public bool IsAI => CharacterControl is CharacterAI;
    public CharacterControl CharacterControl => GetComponent<CharacterControl>();
    public CharacterController CharacterController => GetComponent<CharacterController>();
    public CharacterCamera CharacterCamera { get; internal set; }
    public CharacterInventory Inventory { get; }
    public CharacterStats Stats { get; } = new CharacterStats();
    public CharacterQuickSlotManager QuickSlotMngr { get; }

    float Radius => CharacterController != null ? CharacterController.radius : 0.4f;

    Character()
    {
        Inventory = new CharacterInventory(this);
        QuickSlotMngr = new CharacterQuickSlotManager(this);
    }

    // The player, with its camera, or an AI that follows whom it is told to.
    internal static Character Create(string name, Factions faction, Vector3 at, Quaternion facing, Transform follow)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.transform.rotation = facing;
        go.AddComponent<CharacterController>();
        var c = go.AddComponent<Character>();
        c.Name = name;
        c.Faction = faction;
        if (follow == null)
        {
            var camera = new GameObject("CharacterCamera").AddComponent<CharacterCamera>();
            camera.transform.rotation = facing;
            Object.DontDestroyOnLoad(camera);
            c.CharacterCamera = camera;
            go.AddComponent<LocalCharacterControl>();
        }
        else
        {
            go.AddComponent<CharacterAI>();
            go.AddComponent<AISWander>().FollowTransform = follow;
        }
        CharacterManager.Instance.m_characters.Add(c);
        return c;
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (CharacterControl is CharacterAI ai) ai.m_path = null;
    }

    // Characters at about the same height whose bodies would overlap.
    IEnumerable<Character> Touching(Vector3 at) => CharacterManager.Instance.m_characters.Where(c => c != null && c != this
        && c.gameObject.activeInHierarchy && Mathf.Abs(c.transform.position.y - at.y) < 1.8f
        && Flat(at - c.transform.position).magnitude < Radius + c.Radius - 0.001f);

    bool Free(Vector3 at) => World.Current != null && World.Current.Stands(at, Radius) && !Touching(at).Any();

    internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    // Slides round another body, and along a wall where the whole step is refused.
    internal void Move(Vector3 step)
    {
        var from = transform.position;
        var to = from + step;
        foreach (var other in Touching(to).ToList())
        {
            var away = Flat(to - other.transform.position);
            if (away.magnitude > 1e-4f) to = other.transform.position + away.normalized * (Radius + other.Radius) + new Vector3(0f, to.y - other.transform.position.y, 0f);
        }
        if (Flat(to - from).magnitude > step.magnitude * 1.5f) to = from + step;
        foreach (var candidate in new[] { to, from + new Vector3(step.x, 0f, 0f), from + new Vector3(0f, 0f, step.z) })
            if (Free(candidate)) { transform.position = candidate; return; }
    }
}

public class CharacterControl : MonoBehaviour
{
    protected Character m_character;
    void Awake() => m_character = GetComponent<Character>();
}

// Walks from the stick, taken along m_horiControl's right and forward, and faces its walk.
public class LocalCharacterControl : CharacterControl
{
    private Vector2 m_moveInput;
    private Vector3 m_modifMoveInput;
    private Transform m_horiControl;

    // No stick here: the input reads zero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DetectMovementInputs()
    {
        m_moveInput = Vector2.zero;
        m_modifMoveInput = m_moveInput;
    }

    void Update()
    {
        if (m_horiControl == null) m_horiControl = m_character.CharacterCamera.transform;
        DetectMovementInputs();
        var move = Character.Flat(m_horiControl.right).normalized * m_modifMoveInput.x + Character.Flat(m_horiControl.forward).normalized * m_modifMoveInput.y;
        if (move.magnitude > 1f) move = move.normalized;
        if (move.magnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(move);
            m_character.Move(move * Character.Speed * Time.deltaTime);
        }
        m_character.AnimMove = new Vector2(Vector3.Dot(move, transform.right), Vector3.Dot(move, transform.forward));
    }
}

// Walks its navmesh path to the last destination at its speed times SpeedModif.
public class CharacterAI : CharacterControl
{
    public float SpeedModif { get; set; } = 1f;
    public AIState CurrentAiState => GetComponent<AIState>();
    internal Vector3[] m_path;
    Vector3 m_destination;
    int m_next;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 _position, bool _forceRecalc)
    {
        if (!_forceRecalc && m_path != null && (m_destination - _position).sqrMagnitude < 0.25f) return;
        m_destination = _position;
        var path = new NavMeshPath();
        NavMesh.CalculatePath(transform.position, _position, NavMesh.AllAreas, path);
        m_path = path.corners;
        m_next = 1;
    }

    void Update()
    {
        if (m_path == null || m_next >= m_path.Length) return;
        var toCorner = Character.Flat(m_path[m_next] - transform.position);
        float step = Character.Speed * SpeedModif * Time.deltaTime;
        if (toCorner.magnitude <= step) m_next++;
        if (toCorner.magnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toCorner);
        m_character.Move(toCorner.magnitude <= step ? toCorner : toCorner.normalized * step);
    }
}

public class AIState : MonoBehaviour { }

// Follows FollowTransform: walks up to it, ambling when near, and stands within 2 m of it.
public class AISWander : AIState
{
    public Transform FollowTransform;
    private CharacterAI m_characterAI;

    void Awake() => m_characterAI = GetComponent<CharacterAI>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (FollowTransform == null || m_characterAI == null) return;
        float distance = Character.Flat(FollowTransform.position - transform.position).magnitude;
        m_characterAI.SpeedModif = distance > 6f ? 1.2f : 0.6f;
        m_characterAI.SetDestination(distance > 2f ? FollowTransform.position : transform.position, false);
    }
}

// Its transform turns the view about the vertical; m_cameraVertHolder pitches it.
public class CharacterCamera : MonoBehaviour
{
    private Transform m_cameraVertHolder;

    void Awake()
    {
        m_cameraVertHolder = new GameObject("CameraVertHolder").transform;
        m_cameraVertHolder.parent = transform;
    }
}

public class CharacterManager
{
    public static CharacterManager Instance { get; internal set; }
    internal readonly List<Character> m_characters = new List<Character>();

    public Character GetFirstLocalCharacter() => m_characters.FirstOrDefault(c => c != null && !c.IsAI);

    public void FindCharactersInRange(Vector3 _position, float _range, ref List<Character> _characters)
    {
        _characters.Clear();
        _characters.AddRange(m_characters.Where(c => c != null && Vector3.Distance(c.transform.position, _position) <= _range));
    }
}

public class CharacterStats
{
    public int ManaPoint { get; private set; }
    public float MaxMana => 20f * ManaPoint;
    public float CurrentMana { get; internal set; }
    public void GiveManaPoint(int amount) => ManaPoint += amount;
    public void RestoreAllVitals() => CurrentMana = MaxMana;
}

public class Item : MonoBehaviour
{
    public int ItemID { get; internal set; }
    public string Name { get; internal set; }
}

public class Skill : Item
{
    public const int Conjure = 8200021;
    public float ManaCost { get; } = 25f;
    public float HealthCost { get; } = 0f;
    public float Cooldown { get; } = 10f;
    internal Character m_owner;
    internal float m_readyAt;

    public bool InCooldown() => Time.time < m_readyAt;
    public bool HasBaseRequirements(bool _tryingToActivate) => !InCooldown() && m_owner.Stats.CurrentMana >= ManaCost;

    // Conjure summons an ally of the caster's faction behind the caster, who follows the caster.
    internal void Cast()
    {
        if (!HasBaseRequirements(true)) return;
        m_owner.Stats.CurrentMana -= ManaCost;
        m_readyAt = Time.time + Cooldown;
        var caster = m_owner.transform;
        var at = World.Current?.Nearest(caster.position - caster.forward * 1.5f, 2f) ?? caster.position + caster.right;
        Character.Create("Summoned Ally", m_owner.Faction, at, caster.rotation, caster);
    }
}

public class CharacterSkillKnowledge
{
    internal readonly List<Item> m_items = new List<Item>();
    public Item GetItemFromItemID(int _itemID) => m_items.FirstOrDefault(i => i.ItemID == _itemID);
}

public class CharacterInventory
{
    readonly Character m_owner;
    public CharacterSkillKnowledge SkillKnowledge { get; } = new CharacterSkillKnowledge();
    internal CharacterInventory(Character owner) { m_owner = owner; }

    // Conjure is the one skill known here; another id teaches nothing.
    public void ReceiveSkillReward(int _itemID)
    {
        if (_itemID != Skill.Conjure || SkillKnowledge.GetItemFromItemID(_itemID) != null) return;
        var go = new GameObject("Conjure");
        go.transform.parent = m_owner.transform;
        var skill = go.AddComponent<Skill>();
        skill.ItemID = _itemID;
        skill.Name = "Conjure";
        skill.m_owner = m_owner;
        SkillKnowledge.m_items.Add(skill);
    }
}

public class QuickSlot
{
    public Item RegisteredItem { get; internal set; }
}

public class CharacterQuickSlotManager
{
    readonly Character m_owner;
    readonly Dictionary<int, QuickSlot> m_slots = new Dictionary<int, QuickSlot>();
    internal CharacterQuickSlotManager(Character owner) { m_owner = owner; }

    public void SetQuickSlot(int _index, Item _item, bool _everyQuickSlot) => m_slots[_index] = new QuickSlot { RegisteredItem = _item };
    public QuickSlot GetQuickSlot(int _index) => m_slots.TryGetValue(_index, out var slot) ? slot : null;
    public void QuickSlotInput(int _index) => (GetQuickSlot(_index)?.RegisteredItem as Skill)?.Cast();
}

// A skill's conditions; the stand-in's Conjure has none, so these are only named.
public class EffectCondition : MonoBehaviour
{
    public bool Invert;
}

public class ProximityCondition : EffectCondition
{
    public float ProximityDist;
    public ItemQuantity[] ProximityItemReq = new ItemQuantity[0];
}

public class ItemQuantity
{
    public int Quantity;
    public Item Item;
}
