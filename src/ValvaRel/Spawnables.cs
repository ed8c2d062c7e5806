/*
 * Sends a notice to the MelonLoader log and, when a shared preference allows it, also as a short
 * BoneLib pop-up. Popups finds or creates that preference on its first successful read and caches
 * the entry. Notify checks it on every call.
 */
using MelonLoader;
using BoneLib.Notifications;

namespace ValvaRel
{
    // One shared notice style: it is written to the MelonLoader log, and
    // turns into a pop-up if that is switched on. The switch is shared by
    // every ValneLio mod.
    public static class Spawnables
    {
        const string Category = "ValneLioMods";
        const string Pref = "Popups";

        static MelonPreferences_Entry<bool> popupsEntry;

        public static bool Popups
        {
            get
            {
                try
                {
                    if (popupsEntry == null)
                    {
                        var cat = MelonPreferences.GetCategory(Category)
                                  ?? MelonPreferences.CreateCategory(Category);
                        // Reuses the entry if another mod already made it; otherwise it creates it
                        // with pop-ups on by default.
                        popupsEntry = cat.GetEntry<bool>(Pref)
                                      ?? cat.CreateEntry(Pref, true, "Pop-up messages");
                    }
                    return popupsEntry.Value;
                }
                catch (System.Exception)
                {
                    // If the preferences cannot be read, pop-ups count as on and nothing is
                    // cached, so the next read tries again.
                    return true;
                }
            }
            set
            {
                // Reading Popups first makes sure the entry exists. If it is still null, or the
                // value is unchanged, nothing is written or saved.
                if (Popups == value || popupsEntry == null) return;
                popupsEntry.Value = value;
                MelonPreferences.Save();
            }
        }

        public static void Notify(string message)
        {
            MelonLogger.Msg(message);
            if (!Popups) return;
            Notifier.Send(new Notification
            {
                Title = "Doppel",
                Message = message,
                Type = NotificationType.Information,
                PopupLength = 1.5f,
                ShowTitleOnPopup = true
            });
        }
    }
}
