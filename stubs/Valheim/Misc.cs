// Stand-in for small game classes the plug-in calls: EffectList, MessageHud, Game, PlayerStatType,
// CinematicsManager, Localization and the Interactable/Hoverable interfaces. Own code, written
// from what the plug-in calls; the game's words below are own short texts for the tokens used.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>A list of effect prefabs spawned together at a point.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            if (effect.m_scale)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    /// <summary>The last text shown to the player, localized.</summary>
    public static string s_lastMessage = "";
}

public enum PlayerStatType
{
    Deaths,
    Builds,
    CreaturesTamed
}

/// <summary>The running game session: here only the player's statistics.</summary>
public class Game
{
    private static Game s_instance;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    /// <summary>
    /// Here instance is created on first use, so it is never null. In the game, Game is a scene
    /// component, and its instance is null outside a running world.
    /// </summary>
    public static Game instance => s_instance ?? (s_instance = new Game());

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }

    public float GetPlayerStat(PlayerStatType stat) => m_playerStats.TryGetValue(stat, out float value) ? value : 0f;
}

public class CinematicsManager
{
    public static bool s_playing;

    public static bool IsPlaying() => s_playing;
}

/// <summary>Words by token, for the selected language; "$token" in a text is replaced by its word.</summary>
public class Localization
{
    private static Localization s_instance;

    // The game's own words: token -> English, Spanish. Content may add its own here.
    public static readonly Dictionary<string, string[]> s_gameWords = new Dictionary<string, string[]>
    {
        ["KEY_Use"] = new[] { "E", "E" },
        ["KEY_AltPlace"] = new[] { "Shift", "Mayús" },
        ["hud_tame"] = new[] { "Tame", "Domesticado" },
        ["hud_tameness"] = new[] { "Tameness", "Doma" },
        ["hud_tamedone"] = new[] { "is now tame", "ya está domesticado" },
        ["hud_tamehungry"] = new[] { "Hungry", "Hambriento" },
        ["hud_tamehappy"] = new[] { "Happy", "Contento" },
        ["hud_tamefrightened"] = new[] { "Frightened", "Asustado" },
        ["hud_tameinprogress"] = new[] { "Getting used to you", "Acostumbrándose a ti" },
        ["hud_tamefollow"] = new[] { "follows you", "te sigue" },
        ["hud_tamestay"] = new[] { "stays here", "se queda aquí" },
        ["hud_tamelove"] = new[] { "enjoys that", "lo disfruta" },
        ["hud_pet"] = new[] { "Pet", "Acariciar" },
        ["hud_saddle_ready"] = new[] { "has a saddle now", "ya tiene montura" },
        ["hud_saddle_already"] = new[] { "already has a saddle", "ya tiene una montura" },
        ["hud_saddle_remove"] = new[] { "Remove saddle", "Quitar montura" },
        ["msg_inuse"] = new[] { "In use", "En uso" },
        ["enemy_deer"] = new[] { "Deer", "Ciervo" },
        ["enemy_fox"] = new[] { "Fox", "Zorro" },
        ["enemy_seal"] = new[] { "Seal", "Foca" },
        ["enemy_seal_pup"] = new[] { "Seal pup", "Cría de foca" },
        ["enemy_bjorn"] = new[] { "Bear", "Oso" },
        ["enemy_unbjorn"] = new[] { "Vile bear", "Oso vil" },
        ["enemy_boar"] = new[] { "Boar", "Jabalí" },
        ["enemy_boar_piggy"] = new[] { "Piggy", "Jabato" },
        ["enemy_lox"] = new[] { "Lox", "Lox" },
        ["enemy_asksvin"] = new[] { "Asksvin", "Asksvin" },
        ["enemy_greydwarf"] = new[] { "Greydwarf", "Enano gris" },
        ["enemy_eikthyr"] = new[] { "Eikthyr", "Eikthyr" },
        ["enemy_goblin_gem"] = new[] { "Fuling", "Fuling" },
    };

    private static readonly string[] s_languages = { "English", "Spanish" };

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage("English");
            }
            return s_instance;
        }
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches the language and loads the game's words for it (English where it has none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // The stub only knows English and Spanish, from s_gameWords. Any other name keeps
        // m_language as given, loads the English column (Clamp turns the -1 index into 0) and
        // returns false. The game loads many languages from its translation data.
        int column = Array.IndexOf(s_languages, language);
        m_language = language;
        foreach (KeyValuePair<string, string[]> word in s_gameWords)
        {
            m_translations[word.Key] = word.Value[Mathf.Clamp(column, 0, word.Value.Length - 1)];
        }
        return column >= 0;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces every "$token" whose word is known; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        StringBuilder result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                result.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            string token = text.Substring(i + 1, end - i - 1);
            // An unknown token is copied back unchanged as "$token" in this stub. The game's
            // localization instead shows an unknown token's name in square brackets.
            result.Append(token.Length > 0 && m_translations.TryGetValue(token, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}
