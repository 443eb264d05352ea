/*
 * Keeps the chat conversation. RouteReply answers the trip questions that the voice commands know
 * (speed, range, distance, arrival, report) straight from telemetry, and Local gives the offline
 * reply when no AI engine is installed, finding the topic by key words. Context is the system
 * prompt that describes the trip to the local AI, and Messages hands it the recent history, which
 * Remember bounds to the last six exchanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TruckAssistant {
    internal sealed class Dialogue {
        private const int Kept = 6;
        /// <summary>
        /// Remembered exchanges, oldest first, as question and answer.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> history = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Offline topics by folded key word; the first topic with a word in the question wins.
        /// </summary>
        private static readonly KeyValuePair<Intent, string[]>[] topics = {
            new KeyValuePair<Intent, string[]>(Intent.Report, new[] { "bilan", "point", "resume" }),
            new KeyValuePair<Intent, string[]>(Intent.Range, new[] { "autonomie", "carburant", "essence", "diesel", "plein", "reservoir" }),
            new KeyValuePair<Intent, string[]>(Intent.Speed, new[] { "vitesse", "roule", "kmh" }),
            new KeyValuePair<Intent, string[]>(Intent.Eta, new[] { "arrive", "temps", "heure", "quand", "duree" }),
            new KeyValuePair<Intent, string[]>(Intent.Remaining, new[] { "distance", "kilometre", "reste", "loin" })
        };

        public int Count { get { return history.Count; } }
        public void Clear() { history.Clear(); }

        /// <summary>
        /// Null unless the question is one of the spoken trip questions, with or without the call
        /// name.
        /// </summary>
        public string RouteReply(string question, Trip trip, string call) {
            Intent intent = new Phrases(call).Match(question, true);
            return topics.Any(x => x.Key == intent) ? Answer(intent, trip) : null;
        }

        public string Local(string question, Trip trip, string call) {
            string text = new string(question.Normalize(NormalizationForm.FormD).ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());
            foreach (var topic in topics) if (topic.Value.Any(text.Contains)) return Answer(topic.Key, trip);
            return "Sans le pack IA, " + call + " répond seulement sur le trajet : vitesse, distance, durée, autonomie ou bilan.";
        }

        private static string Answer(Intent intent, Trip t) {
            if (t == null) return "Les données du camion sont indisponibles pour le moment.";
            switch (intent) {
            case Intent.Speed: return t.Speed < 1 ? "Le camion est à l’arrêt." : "Tu roules à " + Math.Round(t.Speed) + " km/h" + (t.CruiseKmh > 0 ? ", régulateur à " + t.CruiseKmh + " km/h." : ".");
            case Intent.Range: return t.Range <= 0 ? "L’autonomie est inconnue." : "Il te reste environ " + Math.Ceiling(t.Range) + " km d’autonomie." + (t.FuelShortfall ? " Ce n’est pas assez pour arriver : prévois un arrêt à la pompe." : "");
            case Intent.Remaining: return t.Distance <= 0 ? "Aucun itinéraire reçu." : "Il reste " + t.Remaining + (t.Distance < 1000 ? " m." : " km.");
            case Intent.Eta: return t.Eta(true);
            default: return t.Summary();
            }
        }

        public static string Context(Trip trip, bool demo, string call) {
            return "Tu es " + call + ", le copilote d’un chauffeur dans Euro Truck Simulator 2. Réponds en français québécois, en deux ou trois phrases courtes, sans liste ni mise en forme. "
                + (trip == null ? "Les données du camion sont indisponibles." : (demo ? "Données simulées : " : "Trajet en direct : ") + trip.Summary() + " Mode " + trip.DriveMode.ToLowerInvariant() + ".");
        }

        /// <summary>
        /// The remembered exchanges as alternating user and assistant messages, then the question.
        /// </summary>
        public object[] Messages(string question) {
            var messages = new List<object>();
            foreach (var pair in history) { messages.Add(new { role = "user", content = pair.Key }); messages.Add(new { role = "assistant", content = pair.Value }); }
            messages.Add(new { role = "user", content = question });
            return messages.ToArray();
        }

        public void Remember(string question, string answer) {
            history.Add(new KeyValuePair<string, string>(question, answer));
            if (history.Count > Kept) history.RemoveAt(0);
        }
    }
}
