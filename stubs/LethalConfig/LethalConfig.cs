// Stand-in for the LethalConfig mod (ainavt.lc.lethalconfig), in its own assembly named LethalConfig as
// the real one is: it keeps the mod description and the config items handed to it.
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static string ModDescription { get; private set; }
        public static readonly List<BaseConfigItem> Items = new();

        public static void SetModDescription(string description) => ModDescription = description;
        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase configEntry) => BaseConfigEntry = configEntry;
        public ConfigEntryBase BaseConfigEntry { get; }
    }

    public class HexColorInputFieldConfigItem : BaseConfigItem
    {
        public HexColorInputFieldConfigItem(ConfigEntry<string> configEntry, bool requiresRestart = true) : base(configEntry) { }
    }
}
