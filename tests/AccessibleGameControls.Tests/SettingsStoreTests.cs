/*
 * Exercises SettingsStore and ImageStore in a fresh AppData folder per test. The tests cover
 * default loading, save and load round trips, named profiles with sanitized names, zip export with
 * images, and import that renames on a clash. ImportedImage writes a small file in its own source
 * folder, then copies it into the image store through ImageStore.ImportImage.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using AccessibleGameControls.Services;
using Xunit;

namespace AccessibleGameControls.Tests;

public class SettingsStoreTests : AppDataTest
{
    /// <summary>
    /// The trailing seed byte makes contents differ between seeds, while equal seeds give equal
    /// bytes.
    /// </summary>
    private static byte[] Png(byte seed) => new byte[] { 0x89, 0x50, 0x4E, 0x47, seed };

    private string ImportedImage(string name, byte seed)
    {
        var dir = Path.Combine(Root, "source" + seed);
        Directory.CreateDirectory(dir);
        var src = Path.Combine(dir, name);
        File.WriteAllBytes(src, Png(seed));
        // The returned name is the one the image got in the store, which differs from name on a
        // clash.
        return ImageStore.ImportImage(src)!;
    }

    [Fact]
    public void Load_without_a_file_gives_the_two_default_buttons_and_save_then_load_keeps_values()
    {
        // With no settings file yet, Load builds defaults: two visible buttons keyed A and B.
        var cfg = SettingsStore.Load();
        Assert.Equal(new[] { "A", "B" }, cfg.Buttons.Select(b => b.Key));
        Assert.True(cfg.Buttons.All(b => b.Visible));

        cfg.Language = "es";
        cfg.DPad.Size = 200;
        cfg.LeftJoystick.Mapping.Up = "W";
        cfg.Buttons[1].LeftMacro = new() { new MacroStep { Action = "Ctrl+C" } };
        cfg.WebcamZones.Add(new WebcamZoneConfig { Name = "Head", Key = "Enter" });
        SettingsStore.Save(cfg);

        var back = SettingsStore.Load();
        Assert.Equal("es", back.Language);
        Assert.Equal(200, back.DPad.Size);
        Assert.Equal("W", back.LeftJoystick.Mapping.Up);
        Assert.Equal("Ctrl+C", back.Buttons[1].LeftMacro![0].Action);
        // HoldMs was never set, yet it comes back above zero.
        Assert.True(back.Buttons[1].LeftMacro![0].HoldMs > 0);
        Assert.Equal("Head", back.WebcamZones.Single().Name);
    }

    [Fact]
    public void Profiles_save_list_load_and_delete()
    {
        var cfg = new AppSettings { ButtonCount = 3, Language = "en" };
        cfg.LeftJoystick.Size = double.NaN;
        SettingsStore.SaveProfile(cfg, "Racing");
        SettingsStore.SaveProfile(new AppSettings(), "arcade");

        // The order is not ordinal: ordinal order would put Racing before arcade, since 'R' sorts
        // before 'a'.
        Assert.Equal(new[] { "arcade", "Racing" }, SettingsStore.ListProfiles());
        var loaded = SettingsStore.LoadProfile("Racing")!;
        Assert.Equal(3, loaded.ButtonCount);
        Assert.Equal(220, loaded.LeftJoystick.Size); // NaN is replaced before writing

        SettingsStore.DeleteProfile("Racing");
        Assert.Equal(new[] { "arcade" }, SettingsStore.ListProfiles());
        Assert.Null(SettingsStore.LoadProfile("Racing"));
    }

    [Fact]
    public void A_name_with_invalid_characters_is_sanitized_and_found_again()
    {
        // Spaces and the trailing dot are dropped and the slash becomes an underscore, so " a/b. "
        // gives "a_b".
        Assert.Equal("a_b", SettingsStore.SanitizeProfileName(" a/b. "));
        Assert.Equal(string.Empty, SettingsStore.SanitizeProfileName(" . "));
        Assert.False(SettingsStore.ProfileExists("/"));

        SettingsStore.SaveProfile(new AppSettings(), "a/b");
        Assert.True(SettingsStore.ProfileExists("a/b"));
        // ProfileExists sanitizes its argument, so the raw name and the sanitized name find the
        // same profile.
        Assert.True(SettingsStore.ProfileExists("a_b"));
        // A name that sanitizes to empty is refused.
        Assert.Throws<System.ArgumentException>(() => SettingsStore.SaveProfile(new AppSettings(), " . "));
    }

    [Fact]
    public void Export_then_import_carries_every_image_and_renames_on_a_clash()
    {
        var cfg = new AppSettings();
        cfg.Buttons.Add(new ButtonConfig { ImageFile = ImportedImage("btn.png", 1) });
        cfg.LeftJoystick.ImageFile = ImportedImage("base.png", 2);
        cfg.RightJoystick.PuckImageFile = ImportedImage("puck.png", 3);
        SettingsStore.SaveProfile(cfg, "Shared");
        var zip = Path.Combine(Root, "Shared.agcprofile");
        // The archive holds profile.json plus each image the profile refers to, under Images/.
        SettingsStore.ExportProfile("Shared", zip);

        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "Images/base.png", "Images/btn.png", "Images/puck.png", "profile.json" },
                archive.Entries.Select(e => e.FullName).OrderBy(n => n));

        // Another machine: base.png exists there with other bytes, btn.png with the same bytes.
        foreach (var f in Directory.GetFiles(ImageStore.ImagesDir)) File.Delete(f);
        File.WriteAllBytes(Path.Combine(ImageStore.ImagesDir, "base.png"), Png(9));
        File.WriteAllBytes(Path.Combine(ImageStore.ImagesDir, "btn.png"), Png(1));

        var name = SettingsStore.ImportProfile(zip);
        // Shared already exists, so the import takes the name with a (2) suffix.
        Assert.Equal("Shared (2)", name);
        var imported = SettingsStore.LoadProfile(name!)!;
        // The clashing base.png is stored as base (2).png with seed 2's bytes, and the profile is
        // rewritten to point at it.
        Assert.Equal("base (2).png", imported.LeftJoystick.ImageFile);
        Assert.Equal(Png(2), File.ReadAllBytes(ImageStore.GetFullPath("base (2).png")!));
        Assert.Equal("btn.png", imported.Buttons.Last().ImageFile);
        Assert.Equal("puck.png", imported.RightJoystick.PuckImageFile);
        // Four files: the local base.png and btn.png, plus base (2).png and puck.png from the
        // archive.
        Assert.Equal(4, Directory.GetFiles(ImageStore.ImagesDir).Length);
    }

    [Fact]
    public void Import_takes_a_plain_json_profile_and_refuses_a_zip_without_profile_json()
    {
        var json = Path.Combine(Root, "Plain.json");
        File.WriteAllText(json, "{\"language\":\"zh\",\"buttonCount\":5}");
        // A plain JSON file is taken as the profile itself and named after the file without its
        // extension.
        Assert.Equal("Plain", SettingsStore.ImportProfile(json));
        Assert.Equal(5, SettingsStore.LoadProfile("Plain")!.ButtonCount);

        var zip = Path.Combine(Root, "Empty.agcprofile");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("Images/x.png");
        // A zip without profile.json gives null and creates no profile.
        Assert.Null(SettingsStore.ImportProfile(zip));
        Assert.False(SettingsStore.ProfileExists("Empty"));
    }

    [Fact]
    public void ImportImage_names_a_clash_x_2()
    {
        Assert.Equal("x.png", ImportedImage("x.png", 1));
        // The second x.png has other bytes, so it is stored as x (2).png.
        Assert.Equal("x (2).png", ImportedImage("x.png", 2));
        Assert.Null(ImageStore.ImportImage(Path.Combine(Root, "missing.png")));
    }
}
