namespace Ellavex.WispFairy;

// Calls up to Stealth have English Studio voices among the top-level resources; Danger..Arrived play as
// WatchOut in the Official bank.
internal enum Call { HeyListen, Look, Mechanism, Switch, Dungeon, Concern, WatchOut, Left, Right, Behind, Stealth, Danger, Arrived }

// Indexes FairyWords.Codes, FairyWords.Names and the table columns.
internal enum FairyLanguage { Game, English, French, Spanish, German, Chinese, Russian, Japanese, Italian, Portuguese }

internal enum CampPose { Flying, Perched, Dancing }

internal enum FocusKind { None, Object, Enemy }

internal enum VoiceBank { Official, Studio }

internal enum EnglishAccent { British, American }

internal enum PlacementPreset { Vanilla, Shoulder, Variable }

internal enum FairyPalette { Kokiri, Healing, Tatl, Tael, Leaf, Neri, Ciela, WildWisp }

// Every value the menu can step through has its own name, since each name is a table key.
[System.Flags]
internal enum WakeStyle { None = 0, Glints = 1, Ribbon = 2, Both = Glints | Ribbon }
