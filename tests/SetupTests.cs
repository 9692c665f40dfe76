/*
 * Checks SetupCore, the installer logic that adds rate voice aliases to JAWS voice profiles,
 * records each one in an InstallState so it can be removed later, and registers the bridge with
 * Chrome. The rule test covers the IniWriteString call text, language discovery from section
 * headers, path containment and loading of the saved state. The profile tests write throwaway .vpf
 * files under the temp folder and check the backups, the alias values, the save callback and
 * removal. The round trip runs Install and Uninstall against the real ProfileRoot, Folder and
 * current-user registry keys, so it leaves nothing behind only if it completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    private const string Aliases = "Slovenian-Voice Aliases";
    /// <summary>
    /// Two languages plus one user alias, Moj; the backup is compared against this exact text.
    /// </summary>
    private const string TwoLanguages = "[Slovenian-Global]\r\nRate=50\r\n\r\n[english-global]\r\nRate=40\r\n\r\n[Slovenian-Voice Aliases]\r\nMoj=*|0|5%\r\n";

    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string NewProfile(string folder, string text)
    {
        var file = Path.Combine(folder, "Moj.vpf");
        File.WriteAllText(file, text);
        return file;
    }

    private static IEnumerable<string> RateKeys()
    {
        // d runs from 5 to 20, giving the sixteen keys AliasPrefix followed by 50, 60, … 200.
        return Enumerable.Range(5, 16).Select(d => SetupCore.AliasPrefix + d * 10);
    }

    [Fact]
    public void Rules_JawsCallLanguagesPathsAndRecord()
    {
        // A null value is written as an empty quoted string.
        Assert.Equal("IniWriteString(\"S\",\"K\",\"\",\"a.vpf\",1)", SetupCore.JawsIniCall("a.vpf", "S", "K", null));
        // A quote in the path, CR in the section or LF in the value is refused before any call
        // text is built.
        Assert.Throws<InvalidDataException>(() => SetupCore.JawsIniCall("a\".vpf", "S", "K", "v"));
        Assert.Throws<InvalidDataException>(() => SetupCore.JawsIniCall("a.vpf", "S\r", "K", "v"));
        Assert.Throws<InvalidDataException>(() => SetupCore.JawsIniCall("a.vpf", "S", "K", "v\n"));

        var folder = NewFolder();
        var file = NewProfile(folder, "[Slovenian-Global]\r\n[english-GLOBAL]\r\n[Slovenian-Global]\r\n[Two-Part-Global]\r\n [Indented-Global]\r\n[Slovenian-Voice Aliases]\r\n");
        // Languages keeps each name once, in first-seen order and original case, matching
        // "-Global" in any case; it skips a name that contains a hyphen and an indented header.
        Assert.Equal(new[] { "Slovenian", "english" }, SetupCore.Languages(file));

        Assert.True(SetupCore.IsWithin(Path.Combine(folder, "JAWS", "a.vpf"), Path.Combine(folder, "JAWS")));
        // Containment respects folder boundaries, so JAWS2 is not inside JAWS despite the shared
        // prefix.
        Assert.False(SetupCore.IsWithin(Path.Combine(folder, "JAWS2", "a.vpf"), Path.Combine(folder, "JAWS")));

        // A missing folder yields a default state for product ZvocniPodnapisi with no aliases,
        // while a state file naming another product is refused.
        var empty = SetupCore.LoadState(Path.Combine(folder, "missing"));
        Assert.Equal("ZvocniPodnapisi", empty.Product);
        Assert.Empty(empty.Aliases);
        File.WriteAllText(Path.Combine(folder, "installation.json"), "{\"Product\":\"Drugo\",\"Aliases\":[]}");
        Assert.Throws<InvalidDataException>(() => SetupCore.LoadState(folder));
    }

    [Fact]
    public void AddProfile_AddsSixteenAliasesPerLanguageOnce()
    {
        var folder = NewFolder();
        var file = NewProfile(folder, TwoLanguages);
        var state = new InstallState();
        int saves = 0;
        // The return value counts profiles; 2 languages × 16 rates gives 32 aliases, and the
        // callback runs after each one, 32 times.
        Assert.Equal(1, SetupCore.AddProfile(file, Path.Combine(folder, "backup"), state, () => saves++, false));
        Assert.Equal(TwoLanguages, File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "backup")).Single()));
        Assert.Equal(32, state.Aliases.Count);
        Assert.Equal(32, saves);
        Assert.All(state.Aliases, a => Assert.Equal(a.Value, SetupCore.ReadIni(file, a.Section, a.Key)));
        // The alias value is the rate minus 100 as a percentage: 50 gives -50% and 200 gives 100%.
        Assert.Equal("*|0|-50%", SetupCore.ReadIni(file, "english-Voice Aliases", "ZvocniSubtitleRate50"));
        // Key lookup ignores case, and the existing Moj alias is kept.
        Assert.Equal("*|0|100%", SetupCore.ReadIni(file, Aliases, "zvocnisubtitlerate200"));
        Assert.Equal("*|0|5%", SetupCore.ReadIni(file, Aliases, "Moj"));

        var text = File.ReadAllText(file);
        // A second run still counts the profile, but it leaves the file unchanged and adds no
        // records.
        Assert.Equal(1, SetupCore.AddProfile(file, Path.Combine(folder, "backup"), state, () => saves++, false));
        Assert.Equal(text, File.ReadAllText(file));
        Assert.Equal(32, state.Aliases.Count);
    }

    [Fact]
    public void AddProfile_KeepsAnAliasWithAnotherValue()
    {
        // An alias key that already exists with a different value makes AddProfile throw; that
        // value stays and nothing is recorded.
        var file = NewProfile(NewFolder(), TwoLanguages + "ZvocniSubtitleRate50=*|0|7%\r\n");
        var state = new InstallState();
        Assert.Throws<IOException>(() => SetupCore.AddProfile(file, Path.Combine(Path.GetDirectoryName(file), "backup"), state, () => { }, false));
        Assert.Equal("*|0|7%", SetupCore.ReadIni(file, Aliases, "ZvocniSubtitleRate50"));
        Assert.Empty(state.Aliases);
    }

    [Fact]
    public void RemoveAliases_DeletesOnlyWhatStillHoldsItsValue()
    {
        var root = NewFolder();
        var file = NewProfile(root, TwoLanguages);
        var state = new InstallState();
        SetupCore.AddProfile(file, Path.Combine(root, "backup"), state, () => { }, false);
        // Changing an alias after install marks it as the user's, so removal must leave it.
        SetupCore.WriteIni(file, Aliases, "ZvocniSubtitleRate100", "*|0|3%", false);
        // One record points outside the root and one at a non-.vpf file; both are kept in state,
        // and a single message reports the skip.
        var outside = new AliasEntry { File = Path.Combine(root + "2", "Moj.vpf"), Section = Aliases, Key = "ZvocniSubtitleRate50", Value = "*|0|-50%" };
        var notProfile = new AliasEntry { File = Path.Combine(root, "Moj.ini"), Section = Aliases, Key = "ZvocniSubtitleRate50", Value = "*|0|-50%" };
        state.Aliases.Add(outside);
        state.Aliases.Add(notProfile);

        Assert.Equal(new[] { "Neveljaven zapis profila je bil preskočen." }, SetupCore.RemoveAliases(state, root, false));
        // The changed Rate100 record leaves state even though its line stays in the file.
        Assert.Equal(new[] { outside, notProfile }, state.Aliases);
        // Every other rate alias is deleted, while the changed one, Moj and the Global Rate stay.
        Assert.All(RateKeys().Where(k => k != "ZvocniSubtitleRate100"), k => Assert.Null(SetupCore.ReadIni(file, Aliases, k)));
        Assert.Equal("*|0|3%", SetupCore.ReadIni(file, Aliases, "ZvocniSubtitleRate100"));
        Assert.Equal("*|0|5%", SetupCore.ReadIni(file, Aliases, "Moj"));
        Assert.Equal("50", SetupCore.ReadIni(file, "Slovenian-Global", "Rate"));
    }

    [Fact]
    public void InstallAndUninstall_RoundTrip()
    {
        // A real profile folder under ProfileRoot, since Install scans there itself.
        var profiles = Path.Combine(SetupCore.ProfileRoot, "2025", @"Settings\VoiceProfiles");
        Directory.CreateDirectory(profiles);
        var file = NewProfile(profiles, "[Slovenian-Global]\r\nRate=50\r\n\r\n[Slovenian-Voice Aliases]\r\nMoj=*|0|5%\r\n");
        string manifest = Path.Combine(SetupCore.Folder, "com.example.zvocni_podnapisi.json"), uninstaller = Path.Combine(SetupCore.Folder, "Odstrani.exe");

        // Install reports how many JAWS profiles it prepared.
        Assert.Contains("Pripravljenih glasovnih profilov JAWS: 1", SetupCore.Install());
        Assert.All(SetupCore.Payload, name => Assert.True(File.Exists(Path.Combine(SetupCore.Folder, name)), name));
        // Payload[0] is the bridge, copied byte for byte from the test's build output.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SetupCore.Payload[0])), File.ReadAllBytes(Path.Combine(SetupCore.Folder, SetupCore.Payload[0])));
        // The JSON array arrives as an ArrayList because the target type is object.
        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
        Assert.Equal(Path.Combine(SetupCore.Folder, SetupCore.Payload[0]), data["path"]);
        Assert.Equal(new object[] { SubtitleBridge.Origin }, ((ArrayList)data["allowed_origins"]).ToArray());
        // The 64-bit view of HKCU is read, as the keys are checked there.
        using (var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        {
            // The native-messaging key's default value is the manifest path.
            using (var key = user.OpenSubKey(SetupCore.NativeKey)) Assert.Equal(manifest, key.GetValue(""));
            // The uninstall entry runs the copied uninstaller with /uninstall.
            using (var key = user.OpenSubKey(SetupCore.UninstallKey)) Assert.Equal("\"" + uninstaller + "\" /uninstall", key.GetValue("UninstallString"));
        }
        Assert.True(File.Exists(uninstaller));
        // One backup per profile folder, stored under the same folder name.
        Assert.Single(Directory.GetFiles(Path.Combine(SetupCore.Folder, "Varnostne-kopije", "2025")));
        Assert.All(RateKeys(), k => Assert.NotNull(SetupCore.ReadIni(file, Aliases, k)));

        // A folder in the bridge's place is denied deletion, as the running bridge is on Windows:
        // the rest is removed, the problem reported and the Apps entry kept for a rerun.
        string bridge = Path.Combine(SetupCore.Folder, SetupCore.Payload[0]);
        File.Delete(bridge);
        Directory.CreateDirectory(bridge);
        // The message names the file in use, yet the manifest is still removed.
        Assert.Contains("Datoteka je še v uporabi: " + SetupCore.Payload[0], SetupCore.Uninstall());
        Assert.False(File.Exists(manifest));
        using (var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        using (var key = user.OpenSubKey(SetupCore.UninstallKey)) Assert.NotNull(key);
        // With the obstacle gone, a rerun completes the removal.
        Directory.Delete(bridge);
        Assert.StartsWith("Povezava s Chromom in dodane glasovne različice so odstranjene.", SetupCore.Uninstall());
        // All rate aliases are gone while the user's Moj alias remains.
        Assert.All(RateKeys(), k => Assert.Null(SetupCore.ReadIni(file, Aliases, k)));
        Assert.Equal("*|0|5%", SetupCore.ReadIni(file, Aliases, "Moj"));
        // No payload file or manifest remains, and both registry keys are deleted.
        Assert.All(SetupCore.Payload.Concat(new[] { manifest }), name => Assert.False(File.Exists(Path.Combine(SetupCore.Folder, name)), name));
        using (var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        {
            Assert.Null(user.OpenSubKey(SetupCore.NativeKey));
            Assert.Null(user.OpenSubKey(SetupCore.UninstallKey));
        }
    }
}
