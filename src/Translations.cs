// Translations.cs
// Custom text for the words added here, registered through Localization.AddWord.

using HarmonyLib;
using System.Collections.Generic;

namespace TameableAnimals
{
    /// <summary>
    /// Holds one table of word keys and their per-language texts, handing each to the game's
    /// Localization for the active language.
    /// </summary>
    internal static class Translations
    {
        /// <summary>
        /// Fallback language; Words always fills it, so Register can rely on it.
        /// </summary>
        private const string DefaultLanguage = "English";

        // All words in one table, each with its text per language.
        private static readonly Dictionary<string, Dictionary<string, string>> s_words = new Dictionary<string, Dictionary<string, string>>
        {
            ["ta_hold"] = Words("Hold", "Mantener"),
            ["ta_followstay"] = Words("Follow / Stay", "Seguir / Quedarse"),
            // Derived babies of creatures without their own term.
            ["ta_young"] = Words("Young", "Cría de"),
            ["ta_baby_deer"] = Words("Fawn", "Cervatillo"),
            ["ta_baby_hare"] = Words("Leveret", "Lebrato"),
            ["ta_baby_seal"] = Words("Seal pup", "Cría de foca"),
            ["ta_baby_bjorn"] = Words("Bear cub", "Osezno"),
            ["ta_baby_unbjorn"] = Words("Undead bear cub", "Osezno no muerto"),
            ["ta_baby_bat"] = Words("Baby bat", "Murciélago bebé"),
            ["ta_item_saddlebjorn"] = Words("Bear saddle", "Montura de oso"),
            ["ta_item_saddlebjorn_desc"] = Words("A saddle sized for bears. Use it on a tamed bear to ride it.",
                "Una montura hecha a medida para osos. Úsala en un oso domesticado para montarlo."),
            ["ta_piece_feedbowl_small"] = Words("Small feeding bowl", "Comedero pequeño"),
            ["ta_piece_feedbowl_large"] = Words("Large feeding bowl", "Comedero grande"),
            ["ta_piece_feedbowl_desc"] = Words("A wooden bowl for animal food. Nearby animals eat from it as if the food were on the ground.",
                "Un cuenco de madera para comida de animales. Los animales cercanos comen de él como si la comida estuviera en el suelo."),
            ["ta_feedbowl_onlyfood"] = Words("Only animal food goes in the feeding bowl", "En el comedero solo cabe comida para animales"),
        };

        private static Dictionary<string, string> Words(string english, string spanish)
        {
            // The language keys must match the language name that Register receives.
            return new Dictionary<string, string> { [DefaultLanguage] = english, ["Spanish"] = spanish };
        }

        // The species' own baby term if there is one, otherwise the generic "young" term followed by the adult's name.
        internal static string GetBabyNameToken(string speciesPrefab, string adultName)
        {
            // Example: prefab "Deer" gives key "ta_baby_deer" and token "$ta_baby_deer", while a
            // prefab with no entry gives "$ta_young" followed by a space and the adult name.
            string key = "ta_baby_" + speciesPrefab.ToLowerInvariant();
            if (s_words.ContainsKey(key) == false)
            {
                return "$ta_young " + adultName;
            }
            return "$" + key;
        }

        internal static void Register(Localization localization, string language)
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in s_words)
            {
                // A language with no entry, such as German, falls back to the English text.
                if (entry.Value.TryGetValue(language, out string translation) == false)
                {
                    translation = entry.Value[DefaultLanguage];
                }
                // Keys are added without the "$" that GetBabyNameToken puts in front of them.
                localization.AddWord(entry.Key, translation);
            }
        }
    }

    // Fires after Localization.SetupLanguage, so the words added here follow language changes.
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class Localization_SetupLanguage_Patch
    {
        private static void Postfix(Localization __instance, string language)
        {
            // The language passed here is the same one SetupLanguage just received.
            Translations.Register(__instance, language);
        }
    }
}
