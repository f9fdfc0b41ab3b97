using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using SpeedyPaths;
using ValheimTraditionalChinese;
using Xunit;

/// <summary>
/// A second plug-in with its own GUID, whose Config gives descriptions that belong to another mod.
/// </summary>
[BepInPlugin("test.othermod", "Other Mod", "1.0")]
public class OtherMod : BaseUnityPlugin { }

public class PluginTests : IDisposable
{
    private Plugin plugin;
    /// <summary>
    /// BaseUnityPlugin's constructor reuses an entry already keyed by its GUID, so without this a
    /// Location set by UseTables would carry into later tests.
    /// </summary>
    public PluginTests() { Chainloader.PluginInfos.Clear(); }
    public void Dispose() { plugin.SendMessage("OnDestroy"); }
    /// <summary>
    /// Public and static so GetMethod(nameof(Label)) finds it; the UI test names it in a table row
    /// by its metadata token.
    /// </summary>
    public static string Label() { return "Build Camera"; }
    /// <summary>
    /// Rows written by these tests hold text as Base64 of its UTF-8 bytes.
    /// </summary>
    private static string Encode(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    /// <summary>
    /// Reassigns plugin, so Dispose only stops the most recent one.
    /// </summary>
    private void Start(string language)
    {
        Localization.instance.SetupLanguage(language);
        plugin = new Plugin();
        plugin.SendMessage("Awake");
        plugin.SendMessage("Start");
    }

    /// <summary>
    /// The dll path is never created, only its folder. The entry must be written before Start,
    /// because the constructor then keeps this Location and only sets Instance.
    /// </summary>
    private static void UseTables(string name, string content)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.tsv")) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(folder, name), content);
        Chainloader.PluginInfos["local.valheim.traditionalchinese"] = new PluginInfo { Location = Path.Combine(folder, "ValheimTraditionalChinese.dll") };
    }

    [Fact]
    public void LoadReadsTheTablesAndAMalformedRowHooksNothing()
    {
        Start("Chinese_Trad");
        Assert.Equal("養蜂工作台", Localization.instance.Localize("$custom_piece_apiary"));
        plugin.SendMessage("OnDestroy");
        // The row has a single field with no tab. After this, both Localize and Translate give the
        // stub's bracketed form, so no hook is active.
        UseTables("words.tsv", Encode("Apiary") + "\n");
        Start("Chinese_Trad");
        Assert.Equal("[custom_piece_apiary]", Localization.instance.Localize("$custom_piece_apiary"));
        Assert.Equal("[custom_piece_apiary]", Localization.instance.Translate("custom_piece_apiary"));
    }

    [Fact]
    public void TokensTranslateOnlyForChineseThroughTheMainLocalization()
    {
        Start("Chinese_Trad");
        Assert.Equal("養蜂工作台", Localization.instance.Translate("custom_piece_apiary"));
        Assert.Equal("蜜汁鹿里肌 x2", Localization.instance.Localize("$custom_item_honeycookeddeer x2"));
        // A separate Localization object keeps the stub's behaviour; only Localization.instance is
        // affected.
        Assert.Equal("[custom_piece_apiary]", new Localization().Localize("$custom_piece_apiary"));
        plugin.SendMessage("OnDestroy");
        Start("English");
        Assert.Equal("[custom_piece_apiary]", Localization.instance.Localize("$custom_piece_apiary"));
    }

    [Fact]
    public void WholeTextFromLocalizeComesBackInChinese()
    {
        Start("Chinese_Trad");
        Assert.Equal("蜜汁雞肉", Localization.instance.Localize("Honey Glazed Chicken"));
    }

    [Fact]
    public void LanguageSwitchTurnsTranslationOnAndOff()
    {
        Start("English");
        var localization = Localization.instance;
        Assert.True(localization.SetupLanguage("Chinese_Trad"));
        Assert.Equal("養蜂工作台", localization.Localize("$custom_piece_apiary"));
        // An empty name returns false and leaves Chinese_Trad selected, so translation stays on.
        Assert.False(localization.SetupLanguage(""));
        Assert.Equal("養蜂工作台", localization.Localize("$custom_piece_apiary"));
        localization.SetupLanguage("English");
        Assert.Equal("[custom_piece_apiary]", localization.Localize("$custom_piece_apiary"));
    }

    [Fact]
    public void OtherModsSettingDescriptionsReadInChineseWhileChineseIsSelected()
    {
        var mod = new OtherMod();
        var exact = mod.Config.Bind("General", "Snap", 8, "Number of snap divisions for rotation.");
        // Extra spaces, a line break and edge spaces still match the same entry, as the expected
        // text shows.
        var spaced = mod.Config.Bind("General", "Radius", 5f, " Radius of the  area\nto repair. ");
        var synced = mod.Config.Bind("General", "Synced", 8, "Number of snap divisions for rotation. [Synced with Server]");
        Start("Chinese_Trad");
        Assert.Equal("旋轉的分段數。", exact.Description.Description);
        Assert.Equal("修理範圍的半徑。", spaced.Description.Description);
        // The trailing server tag is translated apart from the sentence before it.
        Assert.Equal("旋轉的分段數。 [與伺服器同步]", synced.Description.Description);
        Localization.instance.SetupLanguage("English");
        Assert.Equal("Number of snap divisions for rotation.", exact.Description.Description);
        Localization.instance.SetupLanguage("Chinese_Trad");
        plugin.SendMessage("OnDestroy");
        // After OnDestroy the original English comes back even while Chinese stays selected.
        Assert.Equal("Number of snap divisions for rotation. [Synced with Server]", synced.Description.Description);
    }

    [Fact]
    public void UiLiteralsComeFromTheUiTableOnlyForTheHashedAssembly()
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(typeof(PluginTests).Assembly.Location)));
        // The row has the file name, the SHA-256 hex of the assembly file, the method token and
        // the encoded text.
        var row = "\t" + typeof(PluginTests).GetMethod(nameof(Label)).MetadataToken + "\t" + Encode("Build Camera") + "\n";
        UseTables("patches.tsv", "tests.dll\t" + hash + row);
        Start("Chinese_Trad");
        Assert.Equal("建築攝影機", Label());
        plugin.SendMessage("OnDestroy");
        // The same row with a hash that does not match the file leaves the literal untouched.
        UseTables("patches.tsv", "tests.dll\t" + new string('0', 64) + row);
        Start("Chinese_Trad");
        Assert.Equal("Build Camera", Label());
    }

    [Fact]
    public void JotunnTranslationFollowsTheLanguage()
    {
        Start("Chinese_Trad");
        Assert.Equal("養蜂工作台", new CustomLocalization().TryTranslate("$custom_piece_apiary"));
        Localization.instance.SetupLanguage("English");
        // The stub returns its input unchanged, so this is what no translation looks like.
        Assert.Equal("$custom_piece_apiary", new CustomLocalization().TryTranslate("$custom_piece_apiary"));
    }

    [Fact]
    public void SpeedyPathsIconTextFollowsTheLanguage()
    {
        string text = null;
        Start("Chinese_Trad");
        SpeedyPathsClientMod.SpeedyPathsStatusEffect_GetIconText("Stone Path", ref text, 1.5f);
        // Only the surface part is checked, because the speed is formatted by float.ToString,
        // which depends on the current culture.
        Assert.StartsWith("石板路 ", text);
        Localization.instance.SetupLanguage("English");
        SpeedyPathsClientMod.SpeedyPathsStatusEffect_GetIconText("Stone Path", ref text, 1.5f);
        Assert.StartsWith("Stone Path ", text);
    }
}
