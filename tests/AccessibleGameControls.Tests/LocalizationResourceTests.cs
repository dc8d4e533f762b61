/*
 * Loads the six Strings.<lang>.xaml dictionaries from the Localization folder beside the test
 * binaries. All six must share one key set, have no blank string, and keep the {0} placeholder in
 * the update message.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AccessibleGameControls.Tests;

public class LocalizationResourceTests
{
    /// <summary>
    /// Each entry's key is read from the x:Key attribute in this XAML namespace.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static (string lang, XElement[] strings) Load(string lang)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", $"Strings.{lang}.xaml");
        return (lang, XDocument.Load(path).Root!.Elements().ToArray());
    }

    [Fact]
    public void The_six_languages_define_the_same_keys_including_those_activation_reads()
    {
        var all = new[] { "fr", "en", "es", "zh", "hi", "ar" }.Select(Load).ToList();
        // French is the reference: every language, French included, must give exactly this sorted
        // key list.
        var frKeys = all[0].strings.Select(e => (string)e.Attribute(X + "Key")!).OrderBy(k => k).ToList();

        foreach (var (lang, strings) in all)
        {
            Assert.Equal(frKeys, strings.Select(e => (string)e.Attribute(X + "Key")!).OrderBy(k => k));
            Assert.All(strings, e => Assert.False(string.IsNullOrWhiteSpace(e.Value), $"{lang}: {e.Attribute(X + "Key")} is empty"));
            // Every translation must keep the {0} placeholder of this message.
            Assert.Contains("{0}", strings.Single(e => (string)e.Attribute(X + "Key")! == "Msg.UpdateInstalledBody").Value);
        }

        // Activate_Click reads these through FindResource, which throws on a missing key.
        foreach (var key in new[] { "Msg.ActivationSuccess", "Msg.RateLimited", "Msg.MachineLimitReached", "Msg.LicenseInactive",
                     "Msg.ServerHandshake", "Msg.NetworkError", "Msg.ServerBadResponse", "Msg.InvalidKey" })
            Assert.Contains(key, frKeys);
    }
}
