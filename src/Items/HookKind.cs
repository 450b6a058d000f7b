namespace MineCompany.Items;

/// What the fishing hook has caught.
internal enum HookKind { None = 0, Ground, Player, Enemy, Item }
