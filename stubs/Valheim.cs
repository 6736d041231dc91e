// Stand-in for the game Valheim (its classes live in the global namespace), which no machine here
// has: only the members that EvvaRel, its example and its tests call, with one peer and no
// network. It holds the game's own prefabs that EvvaRel looks up by name. Methods that EvvaRel
// patches with Harmony are kept from inlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_masterMixer == null)
            m_masterMixer = new AudioMixer("Master", "Master", "Master/SFX", "Master/Music", "Master/Ambient", "Master/GUI");
    }
}

public class FejdStartup : MonoBehaviour
{
    private void Awake()
    {
        SetupGui();
    }

    /// <summary>Sets up the start menu; there is no menu to draw here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupGui()
    {
        Debug.Log("FejdStartup: start menu set up in " + Localization.instance.GetSelectedLanguage());
    }
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>Made on first use, set up in the selected language.</summary>
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage(m_instance.m_language);
            }
            return m_instance;
        }
    }

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        LoadCSV(language);
    }

    /// <summary>The game's own words; of them, only the name of the Use key is needed here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadCSV(string language)
    {
        AddWord("KEY_Use", "E");
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each <c>$word</c> that has a word.</summary>
    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_prefabs.Count == 0)
            m_prefabs.AddRange(GamePrefabs());
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>The game's prefabs that EvvaRel needs: the Hammer, the workbench and the resources.</summary>
    private static IEnumerable<GameObject> GamePrefabs()
    {
        var pieceTable = new GameObject("_HammerPieceTable", true).AddComponent<PieceTable>();
        var hammer = new GameObject("Hammer", true);
        hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable;
        yield return hammer;

        var workbench = new GameObject("piece_workbench", true);
        workbench.AddComponent<CraftingStation>();
        yield return workbench;

        foreach (string item in new[] { "Wood", "FineWood", "Resin", "Dandelion", "Bloodbag" })
        {
            var prefab = new GameObject(item, true);
            prefab.AddComponent<ItemDrop>();
            yield return prefab;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.instance.GetSessionID();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.instance.GetSessionID());

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, arg) => f(sender, (T)arg);

    /// <summary>Sends to the owner of this object's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    /// <summary>
    /// The only peer is this one, so a call to it runs its handler with this peer as sender; a
    /// package arrives read from its start. A call to another peer reaches no one.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long self = ZDOMan.instance.GetSessionID();
        if (targetID != self || !m_functions.TryGetValue(method, out var handler))
            return;
        handler(self, parameters[0] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[0]);
    }
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    /// <summary>Moves on with every change of a value.</summary>
    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);

    public void Set(string name, int value) => SetValue(name, value);
    public void Set(string name, float value) => SetValue(name, value);
    public void Set(string name, long value) => SetValue(name, value);
    public void Set(string name, bool value) => SetValue(name, value);

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;

    private void SetValue(string name, object value)
    {
        if (m_values.TryGetValue(name, out object old) && old.Equals(value))
            return;
        m_values[name] = value;
        DataRevision++;
    }
}

public class ZDOMan
{
    private static ZDOMan m_instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    private ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    /// <summary>Started on first use, with a new id for the local peer.</summary>
    public static ZDOMan instance => m_instance ??= new ZDOMan(new System.Random().NextInt64(1, long.MaxValue));

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++));
        zdo.SetOwner(m_sessionID);
        return zdo;
    }

    /// <summary>Sends the ZDO to a peer at once. Every ZDO here already lives on the only peer.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte[] GetArray() => m_stream.ToArray();
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    private readonly long m_playerID = new System.Random().NextInt64(1, long.MaxValue);

    public long GetPlayerID() => m_playerID;
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
    }

    /// <summary>Shows the localized text on the HUD, here a printed line.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[HUD {type}] {Localization.instance.Localize(msg)}");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

/// <summary>A ward: inside its radius only permitted players may build and use.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.m_enabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.m_permitted.Contains(playerID))
                return false;
        }
        return true;
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}
