using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using static JalveTix.Tests.TestApp;

namespace JalveTix.Tests;

public class GamepadTests
{
    // The stand-in SDL3 reads its file's name with getenv, which does not see .NET's own copy of
    // the environment.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [AvaloniaFact]
    public void DpadDownSelectsSetupAndConfirmEntersItAndDrivesAnOpenDropDown()
    {
        string pad = Path.Combine(Temp(), "gamepad.txt");
        setenv("SDL_STUB_GAMEPAD", pad, 1);
        InstalledTarget();
        var window = new MainWindow(smoke: false);
        // A press counts once: each button is held for a few polls of the window's timer, then
        // released.
        void Press(string button)
        {
            foreach (var held in new[] { button, "" })
            {
                File.WriteAllText(pad, held);
                Dispatcher.UIThread.MainLoop(new CancellationTokenSource(200).Token);
            }
        }
        try
        {
            window.Show();
            Press("");
            Press("dpdown");
            Assert.True(Shows(window, "Build your game on Linux"));
            Press("a");
            var focused = Assert.IsType<Button>(window.FocusManager!.GetFocusedElement());
            Assert.Equal("Browse …", focused.Content);

            // Controls: an open drop-down takes down and confirm, and nothing else changes.
            foreach (var button in new[] { "b", "dpdown", "dpdown", "a", "dpdown" })
                Press(button);
            var layout = Assert.IsType<ComboBox>(window.FocusManager!.GetFocusedElement());
            var deck = Find<CheckBox>(window, c => c.Content as string == "Steam Deck controls");
            bool? deckBefore = deck.IsChecked;
            foreach (var button in new[] { "a", "dpdown", "a" })
                Press(button);
            Assert.Equal(("nintendo", false, deckBefore), (layout.SelectedItem, layout.IsDropDownOpen, deck.IsChecked));
        }
        finally
        {
            window.Close();
            File.Delete(pad);
        }
    }
}
