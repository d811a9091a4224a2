// Stand-in for the game Valheim (assembly_valheim): the player, fish, the fishing float and the few managers
// that WeldaVex calls, plain. The host (example/ or a test) places them and holds Pull; the float's
// FixedUpdate is the game's reel, and a hooked fish makes runs of its own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IMonoUpdater { }

public class Character : MonoBehaviour
{
    public bool m_pulling; // the host holds Pull (the block button)
    public float m_stamina = 100f, m_maxStamina = 100f;

    public bool IsBlocking() => m_pulling;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public float GetStaminaPercentage() => m_stamina / m_maxStamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    /// <summary>
    /// Valheim shows this message on the HUD. This stub writes it to the console, which is where
    /// the tests read back what the game said.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("message (" + type + "): " + Localization.instance.Localize(msg));
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem; // the item in hand, set by the host
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    public readonly Dictionary<Skills.SkillType, float> m_skillExperience = new Dictionary<Skills.SkillType, float>();

    /// <summary>
    /// This only adds experience and never changes the level that GetSkillLevel returns. In
    /// Valheim, enough experience raises the level.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skillExperience.TryGetValue(skill, out var xp);
        m_skillExperience[skill] = xp + value;
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        m_skillLevels.TryGetValue(skill, out var level);
        return level;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public int m_slots = 32; // a full inventory takes nothing more

    /// <summary>
    /// Counts slots only and ignores the item. Valheim also accepts an item that can join a stack
    /// with room.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item) => m_items.Count < m_slots;
    public bool AddItem(ItemDrop.ItemData item) { if (!CanAddItem(item)) return false; m_items.Add(item); return true; }
    public List<ItemDrop.ItemData> GetAllItems() => m_items;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Tool }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_stack = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => null; // nothing is drawn here
    }
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>(); // the fish in the water

    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public float m_hookForce = 5f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public ItemDrop m_itemDrop;
    public float m_escapeTime; // seconds left of the fish's run
    private ZNetView m_nview;
    private FishingFloat m_hookedTo;
    private float m_hookedFor;

    // A fish in the water is also the item it becomes.
    private void Awake()
    {
        m_nview = gameObject.AddComponent<ZNetView>();
        m_itemDrop = gameObject.AddComponent<ItemDrop>();
        Instances.Add(this);
    }

    public bool IsHooked() => m_hookedTo != null;
    public void OnHooked(FishingFloat ff) { m_hookedTo = ff; m_hookedFor = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Escape() => m_escapeTime = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character)
    {
        if (!character.GetInventory().AddItem(m_itemDrop.m_itemData)) return false;
        OnHooked(null);
        Instances.Remove(this);
        m_nview.Destroy();
        return true;
    }

    // Hooked, the fish makes a run of its own every few seconds.
    private void FixedUpdate()
    {
        if (!IsHooked() || m_escapeTime > 0f) return;
        m_hookedFor += Time.fixedDeltaTime;
        if (m_hookedFor >= 5f) { m_hookedFor = 0f; Escape(); }
    }
}

public class FishingFloat : MonoBehaviour
{
    public float m_maxDistance = 30f, m_breakDistance = 40f, m_range = 10f;
    public float m_pullLineSpeed = 1f, m_pullLineSpeedMaxSkill = 2f, m_pullStaminaUse = 10f;
    public float m_hookedStaminaPerSec = 1f, m_hookedStaminaPerSecMaxSkill = 0.2f;
    public EffectList m_lineBreakEffect = new EffectList();
    public Fish m_nibbler; // set by the host while a fish nibbles
    private float m_lineLength;
    private ZNetView m_nview;
    private Character m_owner;
    private Fish m_catch;

    private void Awake() => m_nview = gameObject.AddComponent<ZNetView>();

    // The cast: the float lands where the host aims, on a line as long as the throw.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 landing)
    {
        m_owner = owner;
        transform.position = landing;
        m_lineLength = Vector3.Distance(owner.transform.position, landing);
    }

    public void Catch(Fish fish)
    {
        m_nibbler = null;
        m_catch = fish;
        fish.OnHooked(this);
    }

    public Fish GetCatch() => m_catch;
    public Character GetOwner() => m_owner;

    public static FishingFloat FindFloat(Character owner)
    {
        foreach (var ff in Resources.FindObjectsOfTypeAll<FishingFloat>())
            if (ff.m_owner == owner) return ff;
        return null;
    }

    // The reel: a running fish takes line out, else Pull brings it in; a line past the break distance
    // snaps, empty stamina loses the fish, and a line all the way in lands it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_catch == null || m_owner == null) return;
        float dt = Time.fixedDeltaTime;
        if (m_catch.m_escapeTime > 0f)
        {
            m_catch.m_escapeTime -= dt;
            m_lineLength += 1.5f * dt;
        }
        else if (m_owner.IsBlocking() && m_owner.HaveStamina())
        {
            m_lineLength -= m_pullLineSpeed * dt;
            m_owner.AddStamina(-m_pullStaminaUse * dt);
        }
        m_owner.AddStamina(-m_hookedStaminaPerSec * dt);
        if (m_lineLength > m_breakDistance)
        {
            m_owner.Message(MessageHud.MessageType.Center, "$msg_fishing_linebroke");
            m_lineBreakEffect.Create(transform.position, transform.rotation, null, 1f);
            Lose();
        }
        else if (!m_owner.HaveStamina())
        {
            m_owner.Message(MessageHud.MessageType.Center, "Out of stamina: the fish got away.");
            Lose();
        }
        else if (m_lineLength <= 0f && m_catch.Pickup(m_owner as Humanoid))
        {
            m_catch = null;
            m_nview.Destroy();
        }
    }

    private void Lose()
    {
        m_catch.OnHooked(null);
        m_catch = null;
        m_nview.Destroy();
    }
}

public class EffectList
{
    /// <summary>
    /// The empty body spawns nothing. Valheim creates the list's effect prefabs here.
    /// </summary>
    public void Create(Vector3 pos, Quaternion rot, Transform parent, float scale) { }
}

public class ZDO
{
    public void Set(int hash, float value) { } // one machine: no peer reads the synced value
}

public static class ZDOVars
{
    public static readonly int s_escape = "escape".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    private bool m_owner = true; // one machine: the local peer owns what it makes

    public bool IsValid() => this;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
    public ZDO GetZDO() => m_zdo;
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon3 }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
    }

    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_name = name, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

namespace Splatform
{
    public struct PlatformUserID { }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string Localize(string text) => text; // one language: names stand as given
}

public static class EnvMan
{
    public static bool s_night, s_wet; // the weather, set by the host
    public static bool IsNight() => s_night;
    public static bool IsWet() => s_wet;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public static class Hud
{
    /// <summary>
    /// Always false here. In Valheim this reports whether the player has hidden the HUD.
    /// </summary>
    public static bool IsUserHidden() => false;
}

public class Skills
{
    public enum SkillType { None, Fishing }
}
