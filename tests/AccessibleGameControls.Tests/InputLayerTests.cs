/*
 * Checks the lookups that route a mapping string: KeyboardSimulator.VkFromName for keyboard names,
 * and OutputRouter for "Pad." tokens. The first test runs a generated key catalogue through
 * VkFromName. The second wires OutputRouter to a local mode variable and a new GamepadService,
 * then checks that pad tokens are recognised but not sent.
 */
using System.Collections.Generic;
using System.Linq;
using AccessibleGameControls.Services;
using Xunit;

namespace AccessibleGameControls.Tests;

public class InputLayerTests
{
    // The key catalogue of the Buttons tab (PopulateKeyCatalog hides every name that gives 0).
    private static IEnumerable<string> CatalogNames()
    {
        for (char c = 'A'; c <= 'Z'; c++) yield return c.ToString();
        for (char c = '0'; c <= '9'; c++) yield return c.ToString();
        // Ctrl, Alt, Shift and Win sit beside LeftCtrl, Windows and the others, so the
        // distinctness check needs the generic modifiers to get codes of their own.
        foreach (var n in new[] { "Left", "Right", "Up", "Down", "Space", "Enter", "Tab", "LeftCtrl", "RightCtrl",
                     "LeftShift", "RightShift", "LeftAlt", "RightAlt", "Esc", "Backspace", "Delete", "Insert", "Home",
                     "End", "PageUp", "PageDown", "CapsLock", "PrintScreen", "ScrollLock", "Pause", "Apps", "Windows",
                     "NumpadAdd", "NumpadSubtract", "NumpadMultiply", "NumpadDivide", "NumpadDecimal", "Minus", "Equals",
                     "LeftBracket", "RightBracket", "Semicolon", "Quote", "Comma", "Period", "Slash", "Backslash", "Tilde",
                     "Ctrl", "Alt", "Shift", "Win" })
            yield return n;
        for (int i = 0; i <= 9; i++) yield return "Numpad" + i;
        for (int i = 1; i <= 12; i++) yield return "F" + i;
    }

    [Fact]
    public void VkFromName_gives_a_distinct_code_to_every_catalogue_name_and_modifier()
    {
        var codes = CatalogNames().Select(KeyboardSimulator.VkFromName).ToList();
        Assert.DoesNotContain((ushort)0, codes);
        // With the zero check above, each of the 105 catalogue names must map to its own nonzero
        // code.
        Assert.Equal(codes.Count, codes.Distinct().Count());
        Assert.Equal(0x41, KeyboardSimulator.VkFromName("a"));
        // Lookup trims surrounding spaces and ignores case.
        Assert.Equal(KeyboardSimulator.VkFromName("PageUp"), KeyboardSimulator.VkFromName(" pageup "));
        // A pad token is not a keyboard name, so it gives 0 like an unknown or empty name.
        Assert.Equal(0, KeyboardSimulator.VkFromName("Pad.A"));
        Assert.Equal(0, KeyboardSimulator.VkFromName("NoSuchKey"));
        Assert.Equal(0, KeyboardSimulator.VkFromName(""));
    }

    [Fact]
    public void Pad_tokens_are_recognised_and_sent_only_to_a_connected_pad()
    {
        var pad = new GamepadService();
        var mode = OutputMode.Keyboard;
        // The lambdas capture mode and pad, so reassigning mode below changes what the router
        // reads.
        OutputRouter.Initialize(() => mode, () => pad);

        Assert.True(OutputRouter.IsPadMapping("Pad.A"));
        Assert.True(OutputRouter.IsPadMapping(" pad.LT"));
        Assert.False(OutputRouter.IsPadMapping("Up+Left"));
        Assert.False(OutputRouter.IsPadMapping("A"));

        Assert.False(OutputRouter.SetPadControl("Up+Left", true));
        Assert.False(OutputRouter.SetPadControl("Ctrl+A", true));
        // Pad.A is a pad token, yet with this new GamepadService it is still refused.
        Assert.False(OutputRouter.SetPadControl("Pad.A", true));

        Assert.False(OutputRouter.IsXInputActive);
        mode = OutputMode.XInput;
        Assert.False(OutputRouter.IsXInputActive);
        // These calls carry no assertion; they only have to return without throwing while XInput
        // is inactive.
        OutputRouter.NeutralizeAll();
        OutputRouter.SetStick(true, 1, 1);
    }
}
