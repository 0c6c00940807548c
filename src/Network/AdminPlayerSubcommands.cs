/*
 * Constant string names for admin subcommands on a player, from teleporting and kicking to
 * spawning items. Being const, their values are copied into every place that uses them.
 */
namespace FFSPeak.Network
{
    public static class AdminPlayerSubcommands
    {
        public const string Teleport = "teleport";
        public const string ToggleInvincibility = "toggle_invincibility";
        public const string ToggleInputs = "toggle_inputs";
        public const string ApplyAffliction = "apply_affliction";
        public const string RemoveAllAfflictions = "remove_all_afflictions";
        public const string SetExtraStamina = "set_extra_stamina";
        public const string SpawnItem = "spawn_item";
        public const string KickPlayer = "kick";
    }
}
