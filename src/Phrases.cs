/*
 * Builds the spoken command vocabulary for a call name and maps recognised text back to an Intent.
 * Each command is stored after each of up to four openings (the call name, Dis plus it, Copilote,
 * Dis Copilote), and trip questions are also stored bare. Matching folds text to lowercase letters
 * and digits without accents, so punctuation and spacing from the recogniser do not matter. Bare
 * forms match only while a follow-up window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TruckAssistant {

    // What a spoken command asks for; None when nothing matched.
    internal enum Intent { None, Hello, Report, Eta, Chat, ShowHud, HideHud, Speed, Range, Remaining, Quieter, Louder, Mute, Restore, Repeat }

    // Spoken command table, with and without the call name.
    internal sealed class Phrases {
        /// <summary>
        /// Full phrases with an opening, keyed case-insensitively; together with the bare forms
        /// they make up All.
        /// </summary>
        readonly Dictionary<string, Intent> table = new Dictionary<string, Intent>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bare trip questions, reachable only through the follow-up scan in Match.
        /// </summary>
        readonly Dictionary<string, Intent> unprefixed = new Dictionary<string, Intent>();
        /// <summary>
        /// Folded keys of table; when two phrases fold alike, the later one in table's enumeration
        /// wins.
        /// </summary>
        readonly Dictionary<string, Intent> normalized = new Dictionary<string, Intent>();

        /// <summary>
        /// Grammar for both recognisers: opened and bare phrases, with duplicates dropped
        /// regardless of case.
        /// </summary>
        public string[] All { get { return table.Keys.Concat(unprefixed.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); } }

        public Phrases(string call) {
            // Distinct collapses openings that coincide, e.g. a call name of Copilote leaves two
            // openings instead of four.
            foreach (var start in new[] { call, "Dis " + call, "Copilote", "Dis Copilote" }.Distinct(StringComparer.OrdinalIgnoreCase)) {
                table[start] = Intent.Hello;
                table["Bonjour " + start] = Intent.Hello;
                table["Salut " + start] = Intent.Hello;
                Add(start, Intent.Hello, "tu m'entends", "tu es là", "test micro", "bonjour");
                Add(start, Intent.Report, "bilan", "bilan du trajet", "fais le point");
                Add(start, Intent.Eta, "heure d'arrivée", "temps restant", "combien de temps", "on arrive quand", "dans combien de temps on arrive", "dans combien de temps j'arrive", "quand est-ce qu'on arrive", "à quelle heure on arrive", "il reste combien de temps", "j'arrive dans combien de temps", "on arrive dans combien de temps");
                Add(start, Intent.Chat, "on discute", "parlons", "j'ai une question");
                Add(start, Intent.ShowHud, "affiche le trajet", "affiche les infos", "affiche l'overlay");
                Add(start, Intent.HideHud, "masque le trajet", "masque les infos", "masque l'overlay");
                Add(start, Intent.Speed, "vitesse", "à quelle vitesse je roule");
                Add(start, Intent.Range, "autonomie", "combien de carburant il me reste", "quelle est mon autonomie");
                Add(start, Intent.Remaining, "distance", "distance restante", "combien de kilomètres il reste", "combien de kilomètres il me reste", "il me reste combien de kilomètres", "combien de kilomètres restants");
                Add(start, Intent.Quieter, "baisse le volume", "baisse le son", "parle moins fort");
                Add(start, Intent.Louder, "monte le volume", "monte le son", "parle plus fort");
                Add(start, Intent.Mute, "coupe le son", "mode silencieux", "active le mode silencieux", "passe en mode silencieux", "silence");
                Add(start, Intent.Restore, "remets le son", "active le son", "désactive le mode silencieux", "quitte le mode silencieux", "mode normal", "réactive le son");
                Add(start, Intent.Repeat, "répète");
            }
            // Built after all Add calls and from table only, so bare forms never match without
            // follow-up.
            foreach (var pair in table) normalized[Key(pair.Key)] = pair.Value;
        }

        // Only the trip questions may be asked without the call name.
        void Add(string start, Intent intent, params string[] forms) {
            foreach (var form in forms) {
                table[start + " " + form] = intent;
                if (intent == Intent.Speed || intent == Intent.Remaining || intent == Intent.Range || intent == Intent.Report || intent == Intent.Eta)
                    unprefixed[form] = intent;
            }
        }

        // Lower case, no accents, no spaces or punctuation.
        static string Key(string text) {
            // FormD splits an accented letter into base letter plus combining mark, and the mark
            // fails IsLetterOrDigit; e.g. heure d'arrivée becomes heuredarrivee and Copilote,
            // bilan ! becomes copilotebilan.
            return new string(text.Normalize(NormalizationForm.FormD).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        public Intent Match(string text, bool followUp = false) {
            if (string.IsNullOrEmpty(text)) return Intent.None;
            var key = Key(text);
            Intent intent;
            // Exact folded lookup comes first; the bare-form scan is linear and folds each key on
            // every call.
            if (normalized.TryGetValue(key, out intent)) return intent;
            if (followUp)
                foreach (var pair in unprefixed)
                    if (Key(pair.Key) == key) return pair.Value;
            return Intent.None;
        }
    }
}
