// The rules the jobs rest on: clamping and the one-mode rule of the settings, loading a broken
// settings file, and localization fallback.
using System.IO;
using MivaRo.SmartZombies;
using Xunit;

/// <summary>
/// Each test drives static settings or localization state, so the results depend on the fixed
/// config path set below.
/// </summary>
public class RuleTests
{
    // The settings path is fixed the first time the settings are touched, so it is the jobs' folder.
    static RuleTests() => BepInEx.Paths.ConfigPath = JobTests.Config;

    [Fact]
    public void Normalize_clamps_numbers_and_keeps_exactly_one_mode()
    {
        // Every number is out of range and both modes are on, so each clamp and the one-mode rule
        // are exercised together.
        var d = new ZombieModeSettingsData { zombieCount = 0, spawnInterval = 5000f, zombieLifetime = 1f, spawnDistance = 0f, initialSpawnDelay = -3f, normalMode = true, chaosMode = true };
        // Normalize is private and static, so it is invoked by reflection with a null target, and
        // it changes d in place.
        typeof(ZombieModeSettings).GetMethod("Normalize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { d });
        Assert.Equal((1, 1200f, 3f, 12f, 0f), (d.zombieCount, d.spawnInterval, d.zombieLifetime, d.spawnDistance, d.initialSpawnDelay));
        Assert.True(d.normalMode && !d.chaosMode);
    }

    [Fact]
    public void A_broken_settings_file_loads_the_defaults_and_is_left_as_it_was()
    {
        Directory.CreateDirectory(JobTests.Config);
        File.WriteAllText(JobTests.SettingsFile, "{ zombieCount: ");
        // Setting a non-default count first proves that Load replaced the data rather than leaving
        // it untouched.
        ZombieModeSettings.Data.zombieCount = 9;
        ZombieModeSettings.Load();
        Assert.Equal(3, ZombieModeSettings.Data.zombieCount);
        Assert.Equal(3, ZombieModeSettings.ActiveData.zombieCount);
        // The unreadable text must still be there, so Load did not write the defaults back over
        // it.
        Assert.Equal("{ zombieCount: ", File.ReadAllText(JobTests.SettingsFile));
    }

    [Fact]
    public void Localization_translates_and_falls_back_to_english()
    {
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Ukrainian;
        // The language is static and shared, so finally puts English back for the other tests.
        try
        {
            Assert.Equal("Ривки під час лазіння", ZombieModeLocalization.Get("Climbing Lunge"));
            // This only checks that a translation exists, without fixing its wording.
            Assert.NotEqual("Allows zombies to kick players.", ZombieModeLocalization.GetDescription("Allows zombies to kick players."));
            // A key with no entry comes back unchanged.
            Assert.Equal("no such key", ZombieModeLocalization.GetDescription("no such key"));
            LocalizedText.CURRENT_LANGUAGE = (LocalizedText.Language)99;
            Assert.Equal("Kicking", ZombieModeLocalization.Get("Kicking"));
        }
        finally { LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English; }
    }
}
