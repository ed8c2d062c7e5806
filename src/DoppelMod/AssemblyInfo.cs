using MelonLoader;

// How the loader finds the mod: Mod is its entry. No developer or game name is given, so it is
// not tied to one game's name.
[assembly: MelonInfo(typeof(DoppelMod.Mod), "Doppel", "1.4.0", "JalnoRex")]
[assembly: MelonGame(null, null)]
// BoneLib makes the menu and the hooks, so it has to load first.
[assembly: MelonAdditionalDependencies("BoneLib")]
