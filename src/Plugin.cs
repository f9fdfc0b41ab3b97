/*
 * Loads Traditional Chinese translation tables from tab-separated files beside the plugin DLL and
 * uses Harmony to swap English text for them while the game's selected language is "Chinese_Trad".
 * Awake loads the tables and hooks the game's localization, language setup and the
 * config-description getter. Start adds hooks that need other mods already loaded: a custom
 * localization type, per-method string-literal rewrites for hash-matched assemblies, in-place
 * config description rewriting, and a status-icon label postfix. Every hook reads the shared
 * UseTraditional flag, and OnDestroy removes the patches and writes the stored English
 * descriptions back.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimTraditionalChinese
{
    /// <summary>
    /// Holds four ordinal-keyed lookup tables filled by Load; every lookup returns its input
    /// unchanged on a miss.
    /// </summary>
    public static class TranslationData
    {
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>(StringComparer.Ordinal);
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal);
        public static readonly Dictionary<string, string> UI = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Collapses each whitespace run to one space and trims, with null treated as empty, e.g. "
        /// a\n b " becomes "a b".
        /// </summary>
        public static string Normalize(string value) { return Regex.Replace(value ?? "", @"\s+", " ").Trim(); }
        /// <summary>
        /// Each TSV cell is base64 of UTF-8 text, so tabs or line breaks inside a translation
        /// cannot break the row format; malformed base64 throws FormatException.
        /// </summary>
        public static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        /// <summary>
        /// All four files are required; a missing or malformed file throws out of Load, and Awake
        /// then removes any patches.
        /// </summary>
        public static void Load(string root)
        {
            Read(Path.Combine(root, "tokens.tsv"), Tokens);
            Read(Path.Combine(root, "words.tsv"), Words);
            Read(Path.Combine(root, "config.tsv"), Descriptions);
            Read(Path.Combine(root, "ui.tsv"), UI);
        }
        private static void Read(string path, Dictionary<string, string> target)
        {
            // Clearing first lets a reload replace entries, since Add throws on a key already
            // present, including a duplicate key within one file.
            target.Clear();
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split('\t');
                if (parts.Length != 2) throw new InvalidDataException("Invalid translation row: " + Path.GetFileName(path));
                var key = Decode(parts[0]);
                // Only description keys are normalized, matching the normalized lookup in
                // Description.
                if (ReferenceEquals(target, Descriptions)) key = Normalize(key);
                target.Add(key, Decode(parts[1]));
            }
        }
        /// <summary>
        /// Strips every leading '$', so "$item_x" and "item_x" hit the same entry; null becomes an
        /// empty key.
        /// </summary>
        public static bool TryToken(string key, out string value) { return Tokens.TryGetValue((key ?? "").TrimStart('$'), out value); }
        /// <summary>
        /// Whole-string exact match only; text that merely contains a known word is returned
        /// untouched.
        /// </summary>
        public static string Word(string text) { string value; return text != null && Words.TryGetValue(text, out value) ? value : text; }
        public static string Literal(string text) { string value; return text != null && UI.TryGetValue(text, out value) ? value : text; }
        /// <summary>
        /// Tries the normalized text first, then each known sync suffix: for "Speed [Synced with
        /// Server]", if "Speed" is in the table the result is its translation plus " [與伺服器同步]". The
        /// suffix check is ordinal on the raw text, so anything after the suffix prevents a match.
        /// </summary>
        public static string Description(string text)
        {
            string value;
            if (Descriptions.TryGetValue(Normalize(text), out value)) return value;
            var suffixes = new string[] {" [Synced with Server]", " [Not Synced with Server]", " [The value will be enforced on a server.]"};
            var translatedSuffixes = new string[] {" [與伺服器同步]", " [不與伺服器同步]", " [由伺服器強制套用]"};
            for (var i = 0; i < suffixes.Length; i++)
                if (text != null && text.EndsWith(suffixes[i], StringComparison.Ordinal) && Descriptions.TryGetValue(Normalize(text.Substring(0, text.Length - suffixes[i].Length)), out value)) return value + translatedSuffixes[i];
            return text;
        }
    }

    [BepInPlugin("local.valheim.traditionalchinese", "Valheim Traditional Chinese", "0.1.1")]
    [BepInDependency("bruce.valheim.comfymods.gizmo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("OhhLoz-HoneyPlus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("marlthon.SeaAnimals", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.zellds.smartcraftstorage", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MK_BetterUI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("EndosBuildCamera", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dev.crystal.pathfinder", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAreaRepair", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nex.SpeedyPaths", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; RefreshDescriptions does nothing while it is
        /// null.
        /// </summary>
        private static Plugin Instance;
        /// <summary>
        /// Gate read by every hook; set in Awake and again after each successful language setup.
        /// </summary>
        private static bool UseTraditional;
        /// <summary>
        /// Captured so CanTranslate can let any other Localization instance pass through
        /// untranslated.
        /// </summary>
        private static Localization MainLocalization;
        /// <summary>
        /// For each patched method, the exact literals whose ldstr gets wrapped;
        /// TranslateInstructions reads it while Patch runs.
        /// </summary>
        private static readonly Dictionary<MethodBase, HashSet<string>> MethodStrings = new Dictionary<MethodBase, HashSet<string>>();
        /// <summary>
        /// English text for each description object rewritten in place, used to switch back and to
        /// restore on destroy.
        /// </summary>
        private static readonly Dictionary<BepInEx.Configuration.ConfigDescription, string> OriginalDescriptions = new Dictionary<BepInEx.Configuration.ConfigDescription, string>();
        private Harmony harmony;
        private string dataDirectory;
        /// <summary>
        /// Writing the auto-property backing field changes what every later read returns; if the
        /// field is not found, refresh and restore are skipped.
        /// </summary>
        private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(BepInEx.Configuration.ConfigDescription), "<Description>k__BackingField");
        /// <summary>
        /// Tables are loaded before any patch so hooks never see empty tables; any failure removes
        /// the patches already applied.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            try
            {
                // Info.Location is the plugin DLL path, so the .tsv files must sit beside it.
                dataDirectory = Path.GetDirectoryName(Info.Location);
                TranslationData.Load(dataDirectory);
                harmony = new Harmony("local.valheim.traditionalchinese");
                harmony.Patch(AccessTools.Method(typeof(Localization), "Translate", new[] {typeof(string)}), prefix: new HarmonyMethod(typeof(Plugin), nameof(TranslatePrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(TranslatePostfix)));
                harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage", new[] {typeof(string)}), postfix: new HarmonyMethod(typeof(Plugin), nameof(LanguagePostfix)));
                harmony.Patch(AccessTools.PropertyGetter(typeof(BepInEx.Configuration.ConfigDescription), "Description"), postfix: new HarmonyMethod(typeof(Plugin), nameof(DescriptionPostfix)));
                MainLocalization = Localization.instance;
                UseTraditional = MainLocalization.GetSelectedLanguage() == "Chinese_Trad";
                // Localize reuses TranslatePostfix, so the whole localized string is also looked
                // up in the Words table.
                harmony.Patch(AccessTools.Method(typeof(Localization), "Localize", new[] {typeof(string)}), postfix: new HarmonyMethod(typeof(Plugin), nameof(TranslatePostfix)));
                Logger.LogInfo("Traditional Chinese data loaded; original mod DLLs and gameplay values are unchanged.");
            }
            catch (Exception exception) { Logger.LogError("Translation initialization failed: " + exception); if (harmony != null) harmony.UnpatchSelf(); }
        }
        /// <summary>
        /// Runs after every plugin's Awake, so other mods' types and Config entries exist; it
        /// returns early if Awake failed before creating Harmony.
        /// </summary>
        private void Start()
        {
            if (harmony == null) return;
            try
            {
                // Found by name so there is no hard reference; it gets the same prefix and postfix
                // as Translate.
                var custom = AccessTools.TypeByName("Jotunn.Entities.CustomLocalization");
                if (custom != null)
                    harmony.Patch(AccessTools.Method(custom, "TryTranslate", new[] {typeof(string)}), prefix: new HarmonyMethod(typeof(Plugin), nameof(TranslatePrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(TranslatePostfix)));
                InstallLiteralPatches();
                RefreshDescriptions();
                InstallSpeedyPathsDisplayPatch();
                // Unity's Invoke delays the check by three seconds.
                Invoke(nameof(LogTranslationSelfCheck), 3f);
                Logger.LogInfo("Traditional Chinese ready: " + TranslationData.Tokens.Count + " tokens, " + TranslationData.Descriptions.Count + " setting descriptions; " + MethodStrings.Count + " UI methods.");
            }
            catch (Exception exception) { Logger.LogError("Some translation hooks could not be installed: " + exception); }
        }
        /// <summary>
        /// __0 is the key argument; when a token entry exists it becomes the result and returning
        /// false skips the original method, otherwise true lets it run.
        /// </summary>
        private static bool TranslatePrefix(object __instance, string __0, ref string __result)
        {
            string token;
            if (!CanTranslate(__instance) || !TranslationData.TryToken(__0, out token)) return true;
            __result = token;
            return false;
        }
        /// <summary>
        /// Harmony still runs postfixes when a prefix skips the original, so a token result also
        /// passes through the Words table.
        /// </summary>
        private static void TranslatePostfix(object __instance, ref string __result) { if (CanTranslate(__instance)) __result = TranslationData.Word(__result); }
        /// <summary>
        /// Only a successful setup (__result true) updates the flag; descriptions are then
        /// rewritten for either language.
        /// </summary>
        private static void LanguagePostfix(Localization __instance, bool __result) { if (!__result) return; UseTraditional = __instance.GetSelectedLanguage() == "Chinese_Trad"; RefreshDescriptions(); }
        /// <summary>
        /// Objects that are not Localization, such as the custom type, depend only on the flag; a
        /// Localization must be the main instance.
        /// </summary>
        private static bool CanTranslate(object target) { return UseTraditional && (!(target is Localization) || ReferenceEquals(target, MainLocalization)); }
        /// <summary>
        /// Localizes three keys from another mod and logs an error only when Chinese is selected
        /// and any output differs from the expected text.
        /// </summary>
        private void LogTranslationSelfCheck()
        {
            var selected = MainLocalization.GetSelectedLanguage();
            var station = MainLocalization.Localize("$custom_piece_apiary");
            var food = MainLocalization.Localize("$custom_item_honeycookeddeer");
            var description = MainLocalization.Localize("$custom_item_honeycookeddeer_description");
            if (selected == "Chinese_Trad" && (station != "養蜂工作台" || food != "蜜汁鹿里肌" || description != "以蜂蜜醃製後烹調的鹿肉。"))
                Logger.LogError("HoneyPlus translation self-check FAILED: selected=" + selected + "; active=" + UseTraditional + "; station=" + station + "; food=" + food);
            else
                Logger.LogInfo("HoneyPlus translation self-check: selected=" + selected + "; active=" + UseTraditional + "; station=" + station + "; food=" + food + "; description=" + description);
        }
        /// <summary>
        /// Translates on every read, covering descriptions not rewritten through the backing field.
        /// </summary>
        private static void DescriptionPostfix(ref string __result) { if (UseTraditional) __result = TranslationData.Description(__result); }
        /// <summary>
        /// On first sight of a description it reads the English field value and skips it for good
        /// when no translation exists; otherwise it records the English and then writes Chinese or
        /// English by the flag. Working from the stored English keeps repeat calls from translating
        /// twice.
        /// </summary>
        private static void RefreshDescriptions()
        {
            if (DescriptionField == null || Instance == null) return;
            foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (plugin.Instance == null) continue;
                foreach (var entry in plugin.Instance.Config)
                {
                    var description = entry.Value.Description;
                    if (description == null) continue;
                    string original;
                    if (!OriginalDescriptions.TryGetValue(description, out original)) { original = (string)DescriptionField.GetValue(description); if (TranslationData.Description(original) == original) continue; OriginalDescriptions.Add(description, original); }
                    DescriptionField.SetValue(description, UseTraditional ? TranslationData.Description(original) : original);
                }
            }
        }
        /// <summary>
        /// Call target inserted by the transpiler: it consumes the string on the stack and pushes
        /// the replacement.
        /// </summary>
        public static string TranslateLiteral(string text) { return UseTraditional ? TranslationData.Literal(text) : text; }
        /// <summary>
        /// patches.tsv rows hold assembly file name, SHA-256 hex, decimal metadata token and base64
        /// literal. Rows are grouped by assembly and then by token, and only loaded assemblies
        /// whose hash equals the first row's hash are patched, so tokens apply only to that exact
        /// build.
        /// </summary>
        private void InstallLiteralPatches()
        {
            foreach (var group in File.ReadAllLines(Path.Combine(dataDirectory, "patches.tsv")).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Split('\t')).GroupBy(x => x[0]))
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && Path.GetFileName(a.Location).Equals(group.Key, StringComparison.OrdinalIgnoreCase));
                if (assembly == null) continue;
                string hash;
                // Lowercase hex without dashes, e.g. bytes 0xAB 0x01 give "ab01".
                using (var algorithm = SHA256.Create()) using (var stream = File.OpenRead(assembly.Location)) hash = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (hash != group.First()[1]) { Logger.LogWarning("UI translation skipped for changed version: " + group.Key + ". Token and setting translations remain available."); continue; }
                foreach (var method in group.GroupBy(x => int.Parse(x[2])))
                {
                    try
                    {
                        var target = assembly.ManifestModule.ResolveMethod(method.Key);
                        // Filled before Patch, since Patch runs the transpiler immediately and it
                        // looks the method up here.
                        MethodStrings[target] = new HashSet<string>(method.Select(x => TranslationData.Decode(x[3])), StringComparer.Ordinal);
                        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(Plugin), nameof(TranslateInstructions)));
                    }
                    catch (Exception exception) { Logger.LogWarning("UI method skipped: " + group.Key + " " + method.Key + ": " + exception.Message); }
                }
            }
        }
        /// <summary>
        /// After each matching ldstr it adds a call to TranslateLiteral; the call pops the string
        /// and pushes one back, so the stack stays balanced and labels on the ldstr still apply.
        /// Methods absent from the map come back unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> TranslateInstructions(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            HashSet<string> strings;
            if (!MethodStrings.TryGetValue(__originalMethod, out strings)) return instructions;
            var output = new List<CodeInstruction>();
            var method = AccessTools.Method(typeof(Plugin), nameof(TranslateLiteral));
            foreach (var instruction in instructions)
            {
                output.Add(instruction);
                if (instruction.opcode == OpCodes.Ldstr && strings.Contains((string)instruction.operand)) output.Add(new CodeInstruction(OpCodes.Call, method));
            }
            return output;
        }
        /// <summary>
        /// Does nothing when the type or method is not found by name.
        /// </summary>
        private void InstallSpeedyPathsDisplayPatch()
        {
            var type = AccessTools.TypeByName("SpeedyPaths.SpeedyPathsClientMod");
            if (type == null) return;
            var display = AccessTools.Method(type, "SpeedyPathsStatusEffect_GetIconText");
            if (display != null) harmony.Patch(display, postfix: new HarmonyMethod(typeof(Plugin), nameof(SpeedyTextPostfix)));
        }
        /// <summary>
        /// __1 is the second argument by reference; only a leading label that is the whole text or
        /// is followed by a space or newline is replaced, e.g. "Stone Path\n+20%" becomes
        /// "石板路\n+20%". "Stone Path" must precede "Stone", since the first match returns.
        /// </summary>
        private static void SpeedyTextPostfix(ref string __1)
        {
            if (!UseTraditional || __1 == null) return;
            var english = new[] {"Dirt Path", "Stone Path", "Cultivated", "Hardwood", "Wood", "Stone", "Iron", "Marble", "Grausten", "Speedy Path"};
            var chinese = new[] {"泥土路", "石板路", "耕地", "圓木", "木材", "石材", "鐵木", "黑大理石", "灰石", "道路加速"};
            for (var i = 0; i < english.Length; i++)
                if (__1 == english[i] || __1.StartsWith(english[i] + " ", StringComparison.Ordinal) || __1.StartsWith(english[i] + "\n", StringComparison.Ordinal)) { __1 = chinese[i] + __1.Substring(english[i].Length); return; }
        }
        /// <summary>
        /// Patches are removed before English descriptions are written back; with Instance null
        /// afterwards, a later refresh does nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
            if (DescriptionField != null) foreach (var pair in OriginalDescriptions) DescriptionField.SetValue(pair.Key, pair.Value);
            OriginalDescriptions.Clear();
            MethodStrings.Clear();
            Instance = null;
            MainLocalization = null;
        }
    }
}
