/*
 * Posts the player's incoming-raid notice through the game's notification manager, then removes it
 * by reflection from the manager's private notification list. Each notice needs a WorldEventDec:
 * one shared dec for plain raids and one per storm label, built once and cached. Because decs are
 * reused, the removal can match list entries by dec identity. Everything runs inside a try block,
 * so a failure only logs and the raid goes on.
 */
using Dec;
using Godot;
using Ascent.Worlds;

namespace AshRaiders {
    /// <summary>
    /// The incoming-raid Notification — the game's own Notification created through World.Notifications, so the
    /// game manages its entry and its click. It is taken out of the game's saved notification list again right
    /// after posting. No-op when the game's notification list isn't reachable.
    /// </summary>
    internal static class RaidNotice {
        private const string Arrival = "A raiding party has been sighted approaching the colony. They are armed and they are not here to trade.";
        /// <summary>
        /// Built on first use. It stays null and is retried on the next post if the MajorThreat
        /// severity is missing.
        /// </summary>
        private static WorldEventDec _dec;

        // One notice per cover flavour: different text, so the player sees WHY the raid came early.
        private static readonly System.Collections.Generic.Dictionary<string, WorldEventDec> _coverDecs = new System.Collections.Generic.Dictionary<string, WorldEventDec>();

        internal static void Post(string cover = null) {
            try {
                NotificationManager nm = World.Active?.Notifications;
                if(nm == null) return;
                // The private list is looked up before posting, so no notice is created when it
                // could not be taken out afterwards.
                var field = typeof(NotificationManager).GetField("notifications", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var list = field?.GetValue(nm) as System.Collections.IList;
                if(list == null) { RaidersMod.Log("[notify] NotificationManager.notifications not reachable — no player notice (save safety)"); return; }
                // The mod's own icon is used when present; the game's Visitors.png is the fallback.
                if(_dec == null) { _dec = Make(Arrival); if(_dec == null) return; }
                WorldEventDec dec = _dec;
                // On a cache miss TryGetValue sets dec to null, and the Make call below replaces
                // it with a new cover dec, which is then cached.
                if(!string.IsNullOrEmpty(cover) && !_coverDecs.TryGetValue(cover, out dec)) {
                    dec = Make(Arrival + " They came under cover of the " + cover + ".");
                    if(dec == null) return;
                    _coverDecs[cover] = dec;
                }
                nm.CreateNotification(dec);
                // The game's notification list is saved, so the notice would ride into the save; a save made
                // while it is listed may not load. It has no continuity value, so it is taken out of the list.
                int removed = 0;
                // Walks backwards so RemoveAt does not shift entries not yet visited. Every entry
                // whose public Dec field is the same object as dec is removed.
                for(int i = list.Count - 1; i >= 0; i--) {
                    object n = list[i];
                    if(n?.GetType().GetField("Dec", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(n) == dec) {
                        list.RemoveAt(i);
                        removed++;
                    }
                }
                if(removed == 0) RaidersMod.Log("[notify] ⚠ could not un-persist the notice — a save made now may not load");
            } catch(System.Exception ex) { RaidersMod.Log("[notify] notification failed: " + ex.Message); }
        }

        // Major threat severity: a raiding party is serious, but not the loudest possible alert.
        private static WorldEventDec Make(string description) {
            // A missing MajorThreat severity means no dec, so Post returns without posting.
            var sev = Dec.Database<EventSeverityDec>.Get("MajorThreat");
            if(sev == null) { RaidersMod.Log("[notify] MajorThreat severity missing — no player notice"); return null; }
            return new WorldEventDec {
                Label = "Raiders incoming",
                Description = description,
                Severity = sev,
                NotificationIcon = ModPaths.LoadTexture("raid_incoming.png") ?? ResourceLoader.Load<Texture2D>("res://UI/Notifications/Visitors.png"),
            };
        }
    }
}
