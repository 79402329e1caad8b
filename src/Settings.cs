/*
 * Binds the plugin's BepInEx config entries and exposes them as read-only properties. Each entry's
 * description joins an English and a Chinese text with a newline. For the eight TreatKey settings,
 * a runtime value set through Treat replaces the config value. The other settings read their entry
 * directly. Slot targets are clamped to -1 or 0–32, and page size to 1–32, after the source value
 * is chosen. Reading a property before Bind fails on the null entry, unless an override exists for
 * that key.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using CatAPI;

namespace StationAssistant
{
    /// <summary>Internal keys for Treat.*; nothing writable from BepInEx config.</summary>
    internal enum TreatKey
    {
        AutoStellar,
        AutoPlanetary,
        ManualSlotButton,
        ExpandOnBuild,
        ExpandOnOpen,
        StationScroll,
        ControlScroll,
        PageSize
    }

    internal static class Settings
    {
        /// <summary>
        /// This is the upper bound for slot targets and page size, and SlotStorage.SetCount clamps
        /// to it as well.
        /// </summary>
        internal const int MaxSlots = 32;

        internal const int ConfigSchemaVersion = 2;

        /// <summary>
        /// These are the runtime overrides, held as boxed int or bool and converted on every read.
        /// Entries are only added or replaced, never removed. Once a key is set, its config entry
        /// is no longer consulted for as long as the process runs.
        /// </summary>
        private static readonly Dictionary<TreatKey, object> treats = new Dictionary<TreatKey, object>();

        private static ConfigEntry<int> autoStellar;
        private static ConfigEntry<int> autoPlanetary;
        private static ConfigEntry<bool> expandOnBuild;
        private static ConfigEntry<bool> expandOnOpen;
        private static ConfigEntry<bool> manualSlotButton;
        private static ConfigEntry<bool> stationScroll;
        private static ConfigEntry<bool> controlScroll;
        private static ConfigEntry<int> pageSize;
        private static ConfigEntry<bool> changeCapacityUi;
        private static ConfigEntry<bool> changePowerUi;
        private static ConfigEntry<bool> changeMinerSpeedUi;
        private static ConfigEntry<bool> breakLimit;
        private static ConfigEntry<bool> changeEnergyMaxUi;
        private static ConfigEntry<bool> saveExtraSlots;
        private static ConfigEntry<bool> allowDuplicate;
        private static ConfigEntry<string> cat;

        private static string Desc(string en, string zh)
        {
            return en + "\n" + zh;
        }

        internal static void Bind(ConfigFile config)
        {
            // This call must stay ahead of the Bind calls. ConfigFile.Bind takes each entry's
            // value from what is already loaded, so whatever this step changes only reaches the
            // entries if it runs first.
            Harness.ApplyConfigSchema(config, ConfigSchemaVersion,
                new ConfigSchemaOptions { WipeIfBelow = 2 });
            // The default of -1 means leave slots unchanged. SlotSetting turns any negative value
            // into -1 and caps larger values at MaxSlots.
            autoStellar = config.Bind("SlotsChange", "AutoStellarSlots", -1, Desc(
                "Target item-kind slot count for interstellar towers. -1 = do not change. Only increases, never shrinks. Max 32. Uses ExpandOnBuild / ExpandOnOpen below.",
                "星际物流塔目标物品种类数。-1 不改。只增不减，上限 32。是否生效见 ExpandOnBuild / ExpandOnOpen。"));
            autoPlanetary = config.Bind("SlotsChange", "AutoPlanetarySlots", -1, Desc(
                "Target item-kind slot count for planetary towers. -1 = do not change. Only increases. Max 32.",
                "行星物流塔目标物品种类数。-1 不改。只增不减，上限 32。"));
            expandOnBuild = config.Bind("SlotsChange", "ExpandOnBuild", false, Desc(
                "When placing a logistics tower, expand storage toward AutoStellarSlots / AutoPlanetarySlots.",
                "建造物流塔时，按上面的自动数目扩容槽位。"));
            expandOnOpen = config.Bind("SlotsChange", "ExpandOnOpen", false, Desc(
                "When opening a tower window, expand storage toward the auto targets (existing towers).",
                "打开物流塔面板时，按自动数目扩容（对已有塔生效）。"));
            manualSlotButton = config.Bind("SlotsChange", "ManualSlotButton", true, Desc(
                "Show the “Slots: N” button on the tower window (planetary / interstellar only).",
                "物流塔面板右上角显示「槽位数目:N」按钮（仅行星/星际塔）。"));
            stationScroll = config.Bind("SlotsScroll", "StationPanelScroll", true, Desc(
                "Page through storage rows in the logistics tower window.",
                "物流塔面板货物栏分页浏览。"));
            controlScroll = config.Bind("SlotsScroll", "ControlPanelScroll", true, Desc(
                "Page through logistics tower storage in the total control panel.",
                "总控面板里物流塔储物栏分页浏览。"));
            // Out-of-range values are not rejected here. The PageSize property clamps them on
            // read, so 0 reads as 1 and 40 reads as 32.
            pageSize = config.Bind("SlotsScroll", "PageSize", 6, Desc(
                "Max storage rows per page in the logistics tower window only (1–32). The total control panel is fixed at 5.",
                "仅物流塔面板分页时每页最多显示的货物栏行数（1–32）。总控面板固定每页 5 行。"));
            changeCapacityUi = config.Bind("Numeric", "ChangeCapacityUI", true, Desc(
                "Double-click item capacity numbers.",
                "双击物品容量数字。"));
            changePowerUi = config.Bind("Numeric", "ChangePowerUI", true, Desc(
                "Double-click charge power (workEnergyPerTick).",
                "双击充电功率（workEnergyPerTick）。"));
            changeMinerSpeedUi = config.Bind("Numeric", "ChangeMinerSpeedUI", true, Desc(
                "Double-click advanced miner mining speed.",
                "双击大型采矿机采集效率。"));
            breakLimit = config.Bind("Numeric", "BreakLimit", false, Desc(
                "Allow typed capacity / power / miner values above vanilla slider limits. Does not affect energyMax.",
                "双击输入的容量、电力、采集效率可超过原版滑条范围。不影响充电上限。"));
            changeEnergyMaxUi = config.Bind("Numeric", "ChangeEnergyMaxUI", false, Desc(
                "Double-click the energy text to edit energyMax (ignores BreakLimit).",
                "双击电量文字修改 energyMax，不走破限开关。"));
            saveExtraSlots = config.Bind("Save", "ExtraSlotsInModSave", true, Desc(
                "Store slots beyond 6 in DSPModSave; vanilla save keeps 6. No effect without DSPModSave.",
                "超过 6 格写入 DSPModSave，原版存档只留 6 格。未装 DSPModSave 时不运行。"));
            allowDuplicate = config.Bind("Items", "AllowDuplicateItems", true, Desc(
                "Allow the same item in multiple storage slots.",
                "允许同一物品进入多个货物栏。"));
            // Read back through CatText, which turns a null value into an empty string.
            cat = config.Bind("Special", "YummiIsAGoodCat", "yes", Desc("Cats are good.", "猫猫是好猫。"));
            // Receives the Definition of all sixteen entries bound above, plus the
            // _ConfigSchema/Version key, which is not bound in this method.
            Harness.PruneConfigKeys(config,
                autoStellar.Definition, autoPlanetary.Definition,
                expandOnBuild.Definition, expandOnOpen.Definition,
                manualSlotButton.Definition,
                stationScroll.Definition, controlScroll.Definition, pageSize.Definition,
                changeCapacityUi.Definition, changePowerUi.Definition, changeMinerSpeedUi.Definition,
                breakLimit.Definition, changeEnergyMaxUi.Definition,
                saveExtraSlots.Definition, allowDuplicate.Definition,
                cat.Definition,
                new ConfigDefinition("_ConfigSchema", "Version"));
        }

        /// <summary>
        /// Stores or replaces an override with no validation. Range clamping and type conversion
        /// happen on each read instead. The public Treat methods only pass int or bool values,
        /// which Convert handles.
        /// </summary>
        internal static void Treat(TreatKey key, object value)
        {
            treats[key] = value;
        }

        internal static int AutoStellar
        {
            get { return SlotSetting(TreatKey.AutoStellar, autoStellar); }
        }

        internal static int AutoPlanetary
        {
            get { return SlotSetting(TreatKey.AutoPlanetary, autoPlanetary); }
        }

        internal static bool ManualSlotButton
        {
            get { return BoolSetting(TreatKey.ManualSlotButton, manualSlotButton); }
        }

        internal static bool StationScroll
        {
            get { return BoolSetting(TreatKey.StationScroll, stationScroll); }
        }

        internal static bool ControlScroll
        {
            get { return BoolSetting(TreatKey.ControlScroll, controlScroll); }
        }

        /// <summary>
        /// Uses the same override-then-config lookup as SlotSetting, but has no -1 case. Any value
        /// below 1 reads as 1, so 0 and -3 both give 1, and 50 gives 32.
        /// </summary>
        internal static int PageSize
        {
            get
            {
                var v = treats.TryGetValue(TreatKey.PageSize, out var t)
                    ? Convert.ToInt32(t)
                    : pageSize.Value;
                if (v < 1) return 1;
                return v > MaxSlots ? MaxSlots : v;
            }
        }

        internal static bool ExpandOnBuild
        {
            get { return BoolSetting(TreatKey.ExpandOnBuild, expandOnBuild); }
        }

        internal static bool ExpandOnOpen
        {
            get { return BoolSetting(TreatKey.ExpandOnOpen, expandOnOpen); }
        }

        /// <summary>
        /// The properties from here to CatText have no TreatKey. They read the config entry
        /// directly, so Treat cannot change them.
        /// </summary>
        internal static bool ChangeCapacityUI
        {
            get { return changeCapacityUi.Value; }
        }

        internal static bool ChangePowerUI
        {
            get { return changePowerUi.Value; }
        }

        internal static bool ChangeMinerSpeedUI
        {
            get { return changeMinerSpeedUi.Value; }
        }

        internal static bool BreakLimit
        {
            get { return breakLimit.Value; }
        }

        internal static bool ChangeEnergyMaxUI
        {
            get { return changeEnergyMaxUi.Value; }
        }

        internal static bool SaveExtraSlots
        {
            get { return saveExtraSlots.Value; }
        }

        internal static bool AllowDuplicate
        {
            get { return allowDuplicate.Value; }
        }

        internal static string CatText
        {
            get { return cat.Value ?? ""; }
        }

        /// <summary>
        /// An override, when present, wins over the config value, and the entry is not read at all
        /// in that case. Negatives collapse to -1 and values above MaxSlots to 32. For example, -5
        /// gives -1, 40 gives 32 and 12 stays 12.
        /// </summary>
        private static int SlotSetting(TreatKey key, ConfigEntry<int> entry)
        {
            var v = treats.TryGetValue(key, out var t)
                ? Convert.ToInt32(t)
                : entry.Value;
            if (v < 0) return -1;
            return v > MaxSlots ? MaxSlots : v;
        }

        /// <summary>
        /// The config entry is read only when no override exists. Otherwise the boxed override is
        /// converted with Convert.ToBoolean.
        /// </summary>
        private static bool BoolSetting(TreatKey key, ConfigEntry<bool> entry)
        {
            if (!treats.TryGetValue(key, out var t)) return entry.Value;
            return Convert.ToBoolean(t);
        }
    }

    /// <summary>Runtime overrides for other plugins; only C# calls these.</summary>
    public static class Treat
    {
        /// <summary>
        /// Each call replaces any earlier override for its key. No call clears an override, so the
        /// config value stops mattering for that key.
        /// </summary>
        public static void AutoStellarSlots(int value) { Settings.Treat(TreatKey.AutoStellar, value); }
        public static void AutoPlanetarySlots(int value) { Settings.Treat(TreatKey.AutoPlanetary, value); }
        public static void ManualSlotButton(bool value) { Settings.Treat(TreatKey.ManualSlotButton, value); }
        public static void ExpandOnBuild(bool value) { Settings.Treat(TreatKey.ExpandOnBuild, value); }
        public static void ExpandOnOpen(bool value) { Settings.Treat(TreatKey.ExpandOnOpen, value); }
        public static void StationPanelScroll(bool value) { Settings.Treat(TreatKey.StationScroll, value); }
        public static void ControlPanelScroll(bool value) { Settings.Treat(TreatKey.ControlScroll, value); }
        /// <summary>
        /// The value is stored unclamped, and Settings.PageSize limits it to 1–32 when read.
        /// </summary>
        public static void PageSize(int value) { Settings.Treat(TreatKey.PageSize, value); }
    }
}
