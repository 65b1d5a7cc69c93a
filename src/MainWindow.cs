/*
 * Builds and runs the launcher's only window: a sidebar of eight page links, a scrolling content
 * area, and a footer with a progress bar, status text, elapsed time and a Cancel button. Each page
 * method rebuilds its controls on every visit and swaps them into page. Buttons made by Action are
 * registered in operations so that the long jobs (build, NUP packing, cleanup) can disable them
 * under the shared busy flag and enable them again in a finally block. Messages from those jobs go
 * through Report into the status line, the progress bar and a capped log shown on the Logs page. A
 * 30 ms timer polls a LinuxGamepad and moves focus between the sidebar and the page, framing the
 * focused control. Display and input settings are read from and written to valteren.ini under the
 * installation folder, and the user's paths persist through UserState.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalveTix;

/// <summary>
/// The window holds all launcher UI state. Work run through Task.Run, and the game process's exit,
/// reach the controls again only through Dispatcher.UIThread.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Targets of the quick-help buttons on Home, each opened through Install.Open.
    /// </summary>
    internal const string RequirementsUrl = "https://github.com/example-dev/PokiNative#requirements";
    internal const string TroubleshootingUrl = "https://github.com/example-dev/PokiNative#troubleshooting";
    internal const string IssuesListUrl = "https://github.com/example-dev/PokiNative/issues";
    internal const string PullRequestsUrl = "https://github.com/example-dev/PokiNative/pulls";
    /// <summary>
    /// Paths, edition colour and controller preference. It is loaded once in the constructor and
    /// written back with Save whenever one of its fields changes.
    /// </summary>
    private readonly UserState state;
    /// <summary>
    /// Host whose Content is replaced by Page and Home. ControllerTargets, FocusController,
    /// MoveControllerFocus and TrackPadCursor all measure positions relative to it.
    /// </summary>
    private readonly ContentControl page = new();
    /// <summary>
    /// Scrolls page. FocusController changes its Offset so that a control focused by the controller
    /// stays inside the viewport.
    /// </summary>
    private readonly ScrollViewer contentScroll = new();
    /// <summary>
    /// Footer line set by Report and by the packing stages. The constructor caps its height so that
    /// a long error message cannot push the footer taller.
    /// </summary>
    private readonly TextBlock status = Text("Ready", 13, "#AFA9C9");
    /// <summary>
    /// Shows the running job's duration in FormatElapsed form. It keeps the final value after the
    /// job ends, until the next job resets it.
    /// </summary>
    private readonly TextBlock elapsedStatus = Text("", 13, "#AFA9C9");
    /// <summary>
    /// One log view reused across every Logs visit. Logs detaches it from its previous Border
    /// first, because a control can only have one parent.
    /// </summary>
    private readonly TextBox details = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 280
    };
    /// <summary>
    /// Packing output kept across Tools visits, so the last run's log stays visible. Tools detaches
    /// it the same way details is detached.
    /// </summary>
    private readonly TextBox packLog = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 200
    };
    /// <summary>
    /// Indeterminate while a build step or pack runs. Report switches it to a 0–100 value when a
    /// PERCENT message arrives.
    /// </summary>
    private readonly ProgressBar progress = new() { Height = 4, Minimum = 0, Maximum = 100 };
    /// <summary>
    /// Parallel to navigationPages: navigation[i] is the sidebar button for the renderer
    /// navigationPages[i]. padIndex indexes both lists, and the value navigation.Count means the
    /// extra Play slot.
    /// </summary>
    private readonly List<Button> navigation = new();
    private readonly List<Action> navigationPages = new();
    /// <summary>
    /// Backing lines for details. AppendLog trims the list to the newest 600 entries.
    /// </summary>
    private readonly List<string> log = new();
    /// <summary>
    /// Buttons made by Action for the current page. Jobs disable every entry while busy, and Page
    /// and Home drop entries that are not under their new content.
    /// </summary>
    private readonly List<Control> operations = new();
    /// <summary>
    /// Text boxes and the checkbox on the Tools page. Jobs disable them too, and Tools clears and
    /// refills the list on each render.
    /// </summary>
    private readonly List<Control> packFields = new();
    /// <summary>
    /// Overlay placed in the same grid cell as the content column, so it shares the page's area.
    /// Hit testing is off so that clicks pass through to the page.
    /// </summary>
    private readonly Canvas padLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// Frame drawn around the control the controller has focused. MovePadCursor positions and sizes
    /// it.
    /// </summary>
    private readonly Border padCursor = new()
    {
        IsHitTestVisible = false,
        BorderThickness = new Thickness(2),
        CornerRadius = new CornerRadius(11),
        IsVisible = false
    };
    /// <summary>
    /// Control the frame follows, or null for no frame. TrackPadCursor sets it on focus changes,
    /// and Page clears it when content is replaced.
    /// </summary>
    private Control? padCursorTarget;
    /// <summary>
    /// Setup's text boxes keyed by target, base, update, keys, firmware and dlc. Build(false) reads
    /// all six keys, so it depends on Setup having rendered.
    /// </summary>
    private readonly Dictionary<string, TextBox> inputs = new();
    /// <summary>
    /// The source is set in the constructor and again by ApplyEdition when the edition changes.
    /// </summary>
    private readonly Image sidebarLogo = new()
    {
        Height = 78,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Left
    };
    /// <summary>
    /// Recoloured by ApplyEdition to match the edition accent.
    /// </summary>
    private readonly TextBlock brandTitle = Text("PokiNative", 25);
    /// <summary>
    /// Shown only while Build runs. Its click cancels buildCancellation.
    /// </summary>
    private readonly Button cancel = new() { Content = "Cancel", IsVisible = false };
    /// <summary>
    /// Exists only while Build runs; Build disposes it and sets it back to null in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? buildCancellation;
    /// <summary>
    /// Poll rate for the controller; PollGamepad runs on each tick and also moves the frame.
    /// </summary>
    private readonly DispatcherTimer padTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Created when the window opens. It is null when initialisation fails, in smoke mode, and
    /// after the window closes, and PollGamepad does nothing while it is null.
    /// </summary>
    private LinuxGamepad? gamepad;
    /// <summary>
    /// Play button from the most recent Home render. The controller's Play slot focuses it.
    /// </summary>
    private Button? homePlay;
    /// <summary>
    /// Sidebar selection for the controller: 0 to navigation.Count - 1 select pages, and
    /// navigation.Count is the Play slot under them.
    /// </summary>
    private int padIndex;
    /// <summary>
    /// Button bits from the previous poll. They are used to find new presses and to tell which
    /// directions have stayed held.
    /// </summary>
    private uint padHeld;
    /// <summary>
    /// Cleared when the window loses focus or a read fails. Input is ignored until a poll sees no
    /// button down, so a button still held when focus comes back does not fire.
    /// </summary>
    private bool padArmed;
    /// <summary>
    /// True while controller input drives controls on the page; false while it moves through the
    /// sidebar.
    /// </summary>
    private bool padInPage;
    /// <summary>
    /// Environment.TickCount64 value at which a held direction next repeats.
    /// </summary>
    private long padRepeatAt;
    /// <summary>
    /// Set while a build, a NUP pack or a cleanup runs. It blocks other jobs and StartGame, and
    /// makes Closing refuse to close the window.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Makes Logs show the completion card. Build clears it at the start and sets it only after the
    /// build and shortcut steps finish.
    /// </summary>
    private bool buildComplete;
    /// <summary>
    /// Set only during PackNup, so the close warning can name packing instead of the build.
    /// </summary>
    private bool packing;
    /// <summary>
    /// Makes Tools seed its fields from UserState only on the first visit.
    /// </summary>
    private bool packInitialized;
    /// <summary>
    /// Tools field values. Unlike the text boxes, they outlive page switches; PackNup itself
    /// receives the boxes' trimmed text.
    /// </summary>
    private string packBase = "";
    private string packUpdate = "";
    private string packDlc = "";
    private string packOutput = "";
    private bool packCompress;

    /// <summary>
    /// Wrapping text with the launcher's default size and colour; most labels, hints and headings
    /// go through it.
    /// </summary>
    private static TextBlock Text(string text, double size = 15, string color = "#F0ECFF") =>
        new() { Text = text, FontSize = size, Foreground = Brush.Parse(color), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Vertical panel with 16-pixel spacing; the child controls are added through the With
    /// extension.
    /// </summary>
    private static StackPanel Stack(params Control[] controls) =>
        new StackPanel { Spacing = 16 }.With(controls);

    /// <summary>
    /// Rounded, padded panel used for every page section.
    /// </summary>
    private static Border Card(Control child, string background = "#211E32") =>
        new()
        {
            Background = Brush.Parse(background),
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(16),
            Child = child
        };

    /// <summary>
    /// Loads a bitmap bundled in the application's Assets folder by file name.
    /// </summary>
    private static Bitmap Art(string name) =>
        new(AssetLoader.Open(new Uri($"avares://ValteRen-Launcher-Linux/Assets/{name}")));

    /// <summary>
    /// Makes a styled button that runs an async action. Primary buttons take the edition accent,
    /// and the rest use a neutral background.
    /// </summary>
    private Button Action(string title, Func<Task> action, bool primary = false)
    {
        var button = new Button
        {
            Content = title,
            Padding = new Thickness(20, 12),
            CornerRadius = new CornerRadius(9),
            Background = Brush.Parse(primary ? (Scarlet() ? "#E26077" : "#9C75F4") : "#302A46"),
            Foreground = Brushes.White,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // Registered so that running jobs can disable it. Page and Home later drop it once it is
        // no longer part of the shown content.
        operations.Add(button);
        // A button created while a job runs starts disabled; the job's finally block enables it
        // with the others.
        button.IsEnabled = !busy;
        button.Click += async (_, _) =>
        {
            // Any exception becomes a status and log message through Report, so a failed action
            // leaves the window usable.
            try { await action(); } catch (Exception ex) { Report(ex.Message); }
        };
        return button;
    }

    /// <summary>
    /// smoke renders every page to a PNG file and closes. It skips reading the saved state, the
    /// gamepad, the shortcut and the rebuild check.
    /// </summary>
    public MainWindow(bool smoke)
    {
        try
        {
            // Smoke mode starts from a fresh state, so no user settings are read, and takes the
            // colour from VALTEREN_SMOKE_COLOUR (default "auto"). A state that fails to load is
            // replaced by defaults.
            state = smoke
                ? new UserState
                {
                    Colour = Environment.GetEnvironmentVariable("VALTEREN_SMOKE_COLOUR")
                             ?? "auto"
                }
                : UserState.Load();
        }
        catch { state = new UserState(); }
        Title = "PokiNative Launcher";
        Icon = new WindowIcon(AssetLoader.Open(new Uri(
            "avares://ValteRen-Launcher-Linux/Assets/icon-" + (Scarlet() ? "scarlet" : "violet") + ".png")));
        Width = 1120;
        Height = 820;
        MinWidth = 780;
        MinHeight = 650;
        Background = Brush.Parse("#14121F");
        // Limits the status line to a couple of lines so that long messages do not enlarge the
        // footer.
        status.MaxHeight = 52;
        FontFamily = new FontFamily("DejaVu Sans, sans-serif");

        // Width 194 plus 22-pixel side margins fills the 238-pixel first column of root.
        var sidebar = new StackPanel { Spacing = 10, Margin = new Thickness(22, 30), Width = 194 };
        sidebarLogo.Source = Art("icon-" + (Scarlet() ? "scarlet" : "violet") + ".png");
        sidebarLogo.Width = 48;
        sidebarLogo.Height = 48;
        var brand = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("54,*"), ColumnSpacing = 4 };
        brand.Children.Add(sidebarLogo);
        brandTitle.Foreground = Brush.Parse(Scarlet() ? "#FFA9B4" : "#C9ADFF");
        var brandText = Stack(brandTitle, Text("Linux Launcher · " + Program.DisplayVersion, 11, "#B1A6C8"));
        brandText.Spacing = 2;
        Grid.SetColumn(brandText, 1);
        brand.Children.Add(brandText);
        sidebar.Children.Add(brand);
        sidebar.Children.Add(new Border { Height = 26 });
        (string Name, Action Render)[] links =
        {
            ("Home", Home), ("Setup", Setup), ("Settings", Settings), ("Controls", Controls),
            ("Saves", Saves), ("Update", UpdatePage), ("Logs", Logs), ("Tools", Tools)
        };
        // Each iteration captures its own index and render, so every click handler opens its own
        // page. padIndex is synced so the controller carries on from the clicked entry.
        for (var link = 0; link < links.Length; link++)
        {
            var (name, render) = links[link];
            // Equals link, because navigation gains exactly one button per iteration.
            var index = navigation.Count;
            var button = new Button
            {
                Content = name,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 13),
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(9)
            };
            navigationPages.Add(render);
            button.Click += (_, _) =>
            {
                // A mouse click hands control back to the sidebar, so the next controller input
                // starts there.
                padIndex = index;
                padInPage = false;
                SelectNavigation(index);
                render();
            };
            navigation.Add(button);
            sidebar.Children.Add(button);
        }
        sidebar.Children.Add(new Border { Height = 24 });
        sidebar.Children.Add(Text("AppImage · x86_64", 12, "#9D94AF"));

        // Polling runs on the UI thread, so PollGamepad can touch controls directly.
        padTimer.Tick += (_, _) => PollGamepad();
        padCursor.BorderBrush = Brush.Parse(Scarlet() ? "#E26077" : "#9C75F4");
        // Every focus change, whether from mouse, keyboard or controller, moves the controller
        // frame. Bubble catches GotFocus raised by descendants, and Direct catches it on the
        // window itself.
        AddHandler(InputElement.GotFocusEvent,
            (_, e) => TrackPadCursor(e.Source as Control),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var root = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("238,*"),
            RowDefinitions = RowDefinitions.Parse("*,Auto")
        };
        root.Children.Add(new Border
        {
            Background = Brush.Parse("#1B1728"),
            Child = new ScrollViewer
            {
                Content = sidebar,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        });
        contentScroll.Content = page;
        contentScroll.Margin = new Thickness(32, 30, 32, 20);
        contentScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Grid.SetColumn(contentScroll, 1);
        root.Children.Add(contentScroll);
        // Sharing column 1 with contentScroll puts the frame layer exactly over the page area.
        Grid.SetColumn(padLayer, 1);
        root.Children.Add(padLayer);
        padLayer.Children.Add(padCursor);
        // Only requests cancellation. Build notices it through the token and cleans up in its
        // finally block.
        cancel.Click += (_, _) => buildCancellation?.Cancel();
        var statusRow = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 8
        };
        statusRow.Children.Add(status);
        elapsedStatus.HorizontalAlignment = HorizontalAlignment.Right;
        statusRow.Children.Add(elapsedStatus);
        Grid.SetColumn(elapsedStatus, 1);
        var footer = Stack(progress, statusRow, cancel);
        // The footer spans both columns, so the left margin of 270 is the 238-pixel sidebar plus
        // the 32-pixel margin the content uses.
        footer.Margin = new Thickness(270, 12, 32, 20);
        Grid.SetRow(footer, 1);
        Grid.SetColumnSpan(footer, 2);
        root.Children.Add(footer);
        Content = root;
        // Closing handlers run in the order they were added. This one refuses to close during a
        // job; the next checks e.Cancel so that the gamepad is released only when the window
        // really closes.
        Closing += (_, e) =>
        {
            if (!busy)
                return;
            e.Cancel = true;
            Report(packing
                ? "Wait for NUP packing to finish before closing the launcher."
                : "Cancel the build and wait for it to stop before closing the launcher.");
        };
        Closing += (_, e) =>
        {
            if (e.Cancel)
                return;
            padTimer.Stop();
            gamepad?.Dispose();
            gamepad = null;
        };
        // A failed initialisation is reported and leaves gamepad null; the mouse and keyboard
        // still work.
        Opened += (_, _) =>
        {
            if (smoke)
                return;
            gamepad = new LinuxGamepad();
            if (!gamepad.Initialize(out var error))
            {
                gamepad.Dispose();
                gamepad = null;
                Report("Controller input unavailable: " + error);
            }
            else
                padTimer.Start();
        };

        // Home is shown directly instead of through SelectNavigation, so its sidebar entry is
        // highlighted here.
        navigation[0].Background = Brush.Parse(Scarlet() ? "#4A2635" : "#34284D");
        Home();

        // For an existing install, makes or refreshes the launcher shortcut when the window opens.
        // The icon bytes are read on the UI thread before the background call.
        if (!smoke)
            Opened += async (_, _) =>
            {
                if (!File.Exists(Install.Game(state.Target)))
                    return;
                try
                {
                    var iconBytes = EditionIcon();
                    var directShortcut = await Task.Run(() => Install.PinLauncher(state.Target, iconBytes));
                    // A null result means no shortcut was reported as created, and nothing is
                    // shown.
                    if (directShortcut != null)
                        Report("Launcher shortcut created: " + directShortcut);
                }
                catch (Exception ex)
                {
                    Report("Could not create the launcher shortcut: " + ex.Message);
                }
            };
        // Rebuilds automatically when the installed game was built by a different revision than
        // this launcher's Program.GameBuildRevision.
        if (!smoke)
            Opened += async (_, _) =>
            {
                // Stops when no game is installed or its recorded revision already matches.
                if (!File.Exists(Install.Game(state.Target)) || Install.BuiltWith(state.Target) == Program.GameBuildRevision)
                    return;
                // Uses the same file checks as Build: a .nup base needs no separate update, and
                // keys are required when a keys path is set or Install.KeysNeeded says the inputs
                // need them. A failed check sends the user to Setup instead of failing inside
                // Build.
                bool sourcePackage = Path.GetExtension(state.Base).Equals(".nup", StringComparison.OrdinalIgnoreCase);
                if (!File.Exists(state.Base) ||
                    (!sourcePackage && !File.Exists(state.Update)) ||
                    ((state.Keys.Length > 0 || Install.KeysNeeded(state.Base, state.Dlc, state.Firmware)) &&
                     !File.Exists(state.Keys)) ||
                    (state.Firmware.Length > 0 && !Install.FirmwareFound(state.Firmware)))
                {
                    Setup();
                    Report("This launcher has updated game files. Select your game files in Setup and choose Install / update / repair.");
                    return;
                }
                try
                {
                    Report("Updated game files detected. Rebuilding the local game …");
                    // true makes Build use the saved paths instead of Setup's text boxes, which
                    // may not exist yet.
                    await Build(true);
                }
                catch (Exception ex)
                {
                    Report("Could not rebuild the game for this launcher revision: " + ex.Message);
                }
            };
        // Smoke mode captures each page, plus the completion view, as linux-launcher-<name>.png in
        // the working directory, then closes.
        if (smoke)
            Opened += async (_, _) =>
            {
                var colourPages = new (string Name, Action Render)[]
                {
                    ("home", Home), ("setup", Setup), ("settings", Settings),
                    ("controls", Controls), ("update", UpdatePage),
                    ("saves", Saves), ("tools", Tools),
                    ("complete", () =>
                    {
                        // Simulates a finished build so that Logs renders its completion card.
                        buildComplete = true;
                        progress.IsVisible = false;
                        Logs();
                    })
                };
                foreach (var (pageName, renderPage) in colourPages)
                {
                    renderPage();
                    // Gives layout and image loading time to settle before the capture.
                    await Task.Delay(250);
                    // At 96 DPI one device-independent unit is one pixel, so the image matches the
                    // window's Bounds size.
                    using var image = new RenderTargetBitmap(
                        new PixelSize((int)Bounds.Width, (int)Bounds.Height), new Avalonia.Vector(96, 96));
                    image.Render(this);
                    image.Save(Path.Combine(Environment.CurrentDirectory, $"linux-launcher-{pageName}.png"));
                }
                Close();
            };
    }

    /// <summary>
    /// Replaces the page content with a heading, a title and the given sections. Page methods
    /// create their Action buttons before calling this, so those buttons are already under stack
    /// and stay in operations.
    /// </summary>
    private void Page(string eyebrow, string title, params Control[] children)
    {
        var stack = Stack(Text(eyebrow.ToUpperInvariant(), 12, "#B49CE1"), Text(title, 30));
        foreach (var child in children) stack.Children.Add(child);
        // The old page's controls are discarded, so the controller frame is detached from them and
        // their buttons leave operations.
        operations.RemoveAll(o => !stack.IsLogicalAncestorOf(o));
        padCursorTarget = null;
        padCursor.IsVisible = false;
        page.Content = stack;
    }

    /// <summary>
    /// Clears every highlight and then marks the entry at index. An out-of-range index leaves none
    /// marked.
    /// </summary>
    private void SelectNavigation(int index)
    {
        foreach (var item in navigation) item.Background = Brushes.Transparent;
        if (index >= 0 && index < navigation.Count)
            navigation[index].Background = Brush.Parse(Scarlet() ? "#4A2635" : "#34284D");
    }

    /// <summary>
    /// Reads one controller snapshot per timer tick and turns new presses, and repeats of held
    /// directions, into navigation. Order of handling: Start, then the previous/next shoulder
    /// buttons, then page or sidebar input.
    /// </summary>
    private void PollGamepad()
    {
        if (gamepad == null)
            return;
        // Runs before any input check, so the frame follows scrolling and layout changes even
        // while nothing is pressed.
        MovePadCursor();
        // Input is dropped while the window is not active, and disarming makes the next active
        // poll wait for every button to be released.
        if (!IsActive || !gamepad.TryRead(out uint snapshot))
        {
            padHeld = 0;
            padArmed = false;
            return;
        }
        // The snapshot is stored but acts on nothing. Arming happens only on a poll with no
        // buttons held.
        if (!padArmed)
        {
            padHeld = snapshot;
            padArmed = snapshot == 0;
            return;
        }
        uint pressed = LinuxGamepad.NewlyPressed(snapshot, padHeld);
        var now = Environment.TickCount64;
        uint directions = snapshot & (LinuxGamepad.UpButton | LinuxGamepad.DownButton | LinuxGamepad.LeftButton | LinuxGamepad.RightButton);
        // Repeat trace: Down is pressed at t=0, and the else branch sets padRepeatAt to 400. Polls
        // every 30 ms see Down held but too early. At the first poll at or after 400 the direction
        // is pressed again and the next repeat is 130 ms later. Adding a second direction breaks
        // the (directions & padHeld) == directions check until both have been held for one poll.
        if (directions != 0 && (directions & padHeld) == directions && now >= padRepeatAt)
        {
            pressed |= directions;
            padRepeatAt = now + 130;
        }
        else if ((pressed & (LinuxGamepad.UpButton | LinuxGamepad.DownButton | LinuxGamepad.LeftButton | LinuxGamepad.RightButton)) != 0)
            padRepeatAt = now + 400;
        padHeld = snapshot;
        if (pressed == 0)
            return;
        // Start runs StartGame from anywhere, ahead of page or sidebar handling. Its exceptions
        // are reported rather than thrown out of the timer.
        if ((pressed & LinuxGamepad.MenuButton) != 0)
        {
            RunControllerAction(StartGame);
            return;
        }
        // Next wins when previous and next arrive together. These presses always leave the page
        // and select a sidebar entry.
        if ((pressed & (LinuxGamepad.PreviousButton | LinuxGamepad.NextButton)) != 0)
        {
            // With navigation.Count = 8, Next from Tools (7) wraps to (7 + 1 + 8) % 8 = 0, Home.
            // From the Play slot (8) it gives 1, Setup. Previous from 0 gives 7.
            int delta = (pressed & LinuxGamepad.NextButton) != 0 ? 1 : -1;
            padIndex = (padIndex + delta + navigation.Count) % navigation.Count;
            ShowControllerSelection();
            return;
        }
        if (padInPage)
            PadInPage(pressed);
        else
            PadInSidebar(pressed);
    }

    private void PadInSidebar(uint pressed)
    {
        // One more choice than there are links: the last is the Play slot. Up from Home gives (0 +
        // 9 - 1) % 9 = 8, the Play slot.
        int choiceCount = navigation.Count + 1;
        if ((pressed & LinuxGamepad.UpButton) != 0)
            padIndex = (padIndex + choiceCount - 1) % choiceCount;
        if ((pressed & LinuxGamepad.DownButton) != 0)
            padIndex = (padIndex + 1) % choiceCount;
        // Only vertical moves change the sidebar selection.
        if ((pressed & (LinuxGamepad.UpButton | LinuxGamepad.DownButton)) != 0)
            ShowControllerSelection();
        // Left and right do nothing in the sidebar, and confirm is acted on only below.
        if ((pressed & LinuxGamepad.ConfirmButton) == 0)
            return;
        // Confirming the Play slot starts the game instead of entering a page.
        if (padIndex == navigation.Count)
        {
            RunControllerAction(StartGame);
            return;
        }
        // Re-renders the selected page and moves focus to its first target in reading order, if it
        // has one.
        padInPage = true;
        navigationPages[padIndex]();
        var targets = ControllerTargets();
        if (targets.Count > 0)
            FocusController(targets[0]);
    }

    /// <summary>
    /// Moving in the sidebar re-renders the selected page straight away, so the user previews it
    /// before confirming.
    /// </summary>
    private void ShowControllerSelection()
    {
        padInPage = false;
        // The Play slot shows Home with its sidebar entry highlighted and focuses the Play button
        // Home just made.
        if (padIndex == navigation.Count)
        {
            SelectNavigation(0);
            navigationPages[0]();
            if (homePlay != null)
                FocusController(homePlay);
            return;
        }
        SelectNavigation(padIndex);
        navigationPages[padIndex]();
        navigation[padIndex].Focus();
    }

    /// <summary>
    /// Collects the page's visible, enabled, focusable buttons, combo boxes and sliders (Avalonia's
    /// CheckBox derives from Button, so checkboxes count), in reading order.
    /// </summary>
    private List<Control> ControllerTargets()
    {
        var possible = new List<(Control Control, Point Position)>();
        foreach (var control in page.GetVisualDescendants().OfType<Control>())
        {
            if (!control.IsVisible || !control.IsEffectivelyEnabled || !control.Focusable ||
                control is not (Button or ComboBox or Slider))
                continue;
            // Position is the control's top-left corner in page coordinates. Controls that cannot
            // be translated are left out.
            var position = control.TranslatePoint(new Point(0, 0), page);
            if (position.HasValue)
                possible.Add((control, position.Value));
        }
        // Sorted by top edge, then left edge, so targets[0] is the top-left control.
        return possible.OrderBy(x => x.Position.Y).ThenBy(x => x.Position.X).Select(x => x.Control).ToList();
    }

    /// <summary>
    /// Focuses the control and scrolls by the least amount needed to show it completely.
    /// </summary>
    private void FocusController(Control control)
    {
        control.Focus();
        var position = control.TranslatePoint(new Point(0, 0), page);
        if (position == null)
            return;
        // Example: Offset.Y 100 and viewport 400 show 100–500. A control at Y 550 with height 40
        // ends at 590, so the offset becomes 590 - 400 = 190. A control at Y 60 moves the offset
        // to 60.
        double viewTop = contentScroll.Offset.Y;
        double viewBottom = viewTop + contentScroll.Viewport.Height;
        if (position.Value.Y < viewTop)
            contentScroll.Offset = new Avalonia.Vector(contentScroll.Offset.X, Math.Max(0, position.Value.Y));
        else if (position.Value.Y + control.Bounds.Height > viewBottom)
            contentScroll.Offset = new Avalonia.Vector(
                contentScroll.Offset.X,
                Math.Max(0, position.Value.Y + control.Bounds.Height - contentScroll.Viewport.Height));
    }

    /// <summary>
    /// Places the frame 4 pixels outside the target on each side. It hides the frame when the
    /// target is gone or cannot be located on the layer.
    /// </summary>
    private void MovePadCursor()
    {
        var target = padCursorTarget;
        if (target == null)
        {
            padCursor.IsVisible = false;
            return;
        }
        // TranslatePoint gives null when the target no longer shares a visual tree with the layer,
        // for example after its page was replaced.
        var position = target.TranslatePoint(new Point(0, 0), padLayer);
        if (position is not { } layoutPosition)
        {
            padCursor.IsVisible = false;
            return;
        }
        // A 100×40 control at (50, 20) gets a 108×48 frame at (46, 16).
        Canvas.SetLeft(padCursor, layoutPosition.X - 4);
        Canvas.SetTop(padCursor, layoutPosition.Y - 4);
        padCursor.Width = target.Bounds.Width + 8;
        padCursor.Height = target.Bounds.Height + 8;
        padCursor.IsVisible = true;
    }

    /// <summary>
    /// Framing applies only to buttons, combo boxes and sliders inside the page. Sidebar buttons
    /// and other controls hide the frame.
    /// </summary>
    private void TrackPadCursor(Control? control)
    {
        padCursorTarget = null;
        padCursor.IsVisible = false;
        if (control is not (Button or ComboBox or Slider))
            return;
        bool insidePage = false;
        // Walks the visual parents up to the window to find out whether the control sits under
        // page.
        for (Visual? ancestor = control; ancestor != null; ancestor = ancestor.GetVisualParent())
            if (ReferenceEquals(ancestor, page))
            {
                insidePage = true;
                break;
            }
        if (!insidePage)
            return;
        padCursorTarget = control;
        MovePadCursor();
        // The immediate move uses the current layout. The posted one repeats it after layout has
        // run, for controls that just appeared.
        Dispatcher.UIThread.Post(MovePadCursor, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Handles one set of presses while the controller drives the page: an open drop-down first,
    /// then Back, then directions, then confirm.
    /// </summary>
    private void PadInPage(uint pressed)
    {
        // The control that currently has focus on the page, or null when focus is elsewhere.
        var current = page.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.IsFocused);
        // While a drop-down is open, up and down move its selection and confirm or back close it.
        // Every other input is swallowed. Focus is then inside the drop-down's popup, outside the
        // page, so the open combo box is looked up on the page.
        if (page.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => c.IsDropDownOpen) is { } openCombo)
        {
            // The selection stays between the first and last item, with no wrap-around.
            if ((pressed & LinuxGamepad.UpButton) != 0 && openCombo.SelectedIndex > 0)
                openCombo.SelectedIndex--;
            if ((pressed & LinuxGamepad.DownButton) != 0 && openCombo.SelectedIndex < openCombo.Items.Count - 1)
                openCombo.SelectedIndex++;
            if ((pressed & (LinuxGamepad.ConfirmButton | LinuxGamepad.BackButton)) != 0)
                openCombo.IsDropDownOpen = false;
            return;
        }
        // Back returns to the sidebar entry of the current page. From the Play slot there is no
        // entry to focus.
        if ((pressed & LinuxGamepad.BackButton) != 0)
        {
            padInPage = false;
            if (padIndex < navigation.Count)
                navigation[padIndex].Focus();
            return;
        }
        uint directions = pressed & (LinuxGamepad.UpButton | LinuxGamepad.DownButton | LinuxGamepad.LeftButton | LinuxGamepad.RightButton);
        if (directions != 0)
        {
            // When opposite directions arrive together, right wins over left and down over up.
            // Horizontal presses are checked first below.
            int horizontal = (directions & LinuxGamepad.RightButton) != 0 ? 1 : (directions & LinuxGamepad.LeftButton) != 0 ? -1 : 0;
            int vertical = (directions & LinuxGamepad.DownButton) != 0 ? 1 : (directions & LinuxGamepad.UpButton) != 0 ? -1 : 0;
            if (horizontal != 0 && current is Slider slider)
            {
                // The step is a twentieth of the range but at least 1. A 0–100 slider moves by 5,
                // a 0–50 slider by 2.5, and the value is clamped to the ends.
                slider.Value = Math.Clamp(slider.Value + horizontal * Math.Max(1, (slider.Maximum - slider.Minimum) / 20), slider.Minimum, slider.Maximum);
                return;
            }
            // Left and right step a focused, closed combo box through its items without opening
            // it, stopping at the first and last.
            if (horizontal != 0 && current is ComboBox combo && combo.Items.Count > 0)
            {
                combo.SelectedIndex = Math.Clamp(combo.SelectedIndex + horizontal, 0, combo.Items.Count - 1);
                return;
            }
            // Up and down, and left or right on other controls, move focus.
            MoveControllerFocus(current, horizontal, vertical);
            return;
        }
        // Confirm does nothing when no page control has focus.
        if ((pressed & LinuxGamepad.ConfirmButton) == 0 || current == null)
            return;
        // CheckBox is tested before Button because it derives from Button; this branch toggles it
        // directly.
        if (current is CheckBox check && check.IsEffectivelyEnabled)
            check.IsChecked = !(check.IsChecked ?? false);
        else if (current is Button button && button.IsEffectivelyEnabled)
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else if (current is ComboBox closedCombo && closedCombo.IsEffectivelyEnabled)
            closedCombo.IsDropDownOpen = true;
    }

    /// <summary>
    /// Moves focus to the best target in the pressed direction. When left finds nothing, focus goes
    /// back to the sidebar.
    /// </summary>
    private void MoveControllerFocus(Control? current, int dx, int dy)
    {
        var targets = ControllerTargets();
        if (targets.Count == 0)
            return;
        // With no usable current control, the first target in reading order is focused.
        if (current == null || !targets.Contains(current))
        {
            FocusController(targets[0]);
            return;
        }
        var position = current.TranslatePoint(new Point(0, 0), page);
        if (position == null)
            return;
        var here = new Rect(position.Value, current.Bounds.Size);
        double centerX = here.Left + (here.Width / 2);
        double centerY = here.Top + (here.Height / 2);
        // Each candidate is scored by how far its centre lies along the move (spaced) and off to
        // the side (drift). Only candidates more than 4 pixels ahead count, and for left or right
        // they must also overlap the current control vertically. When both axes are set, the
        // horizontal one decides.
        var next = targets.Where(c => c != current).Select(c =>
        {
            var targetPosition = c.TranslatePoint(new Point(0, 0), page);
            if (targetPosition == null)
                return (Control: c, InDirection: false, Score: double.MaxValue);
            var r = new Rect(targetPosition.Value, c.Bounds.Size);
            double targetX = r.Left + (r.Width / 2) - centerX;
            double targetY = r.Top + (r.Height / 2) - centerY;
            double spaced = dx != 0 ? targetX * dx : targetY * dy;
            double drift = dx != 0 ? Math.Abs(targetY) : Math.Abs(targetX);
            bool overlaps = dx != 0 ? r.Top < here.Bottom && r.Bottom > here.Top : r.Left < here.Right && r.Right > here.Left;
            // Vertical example, moving down from centre (100, 50): A at (300, 90) scores 40 ×
            // 10000 + 200 = 400200, and B at (100, 130) scores 80 × 10000 = 800000, so the nearer
            // row wins and drift only breaks ties. Left and right weigh spaced + 2 × drift.
            return (Control: c, InDirection: spaced > 4 && (dx == 0 || overlaps), Score: dx == 0 ? spaced * 10000 + drift : spaced + drift * 2);
        }).Where(x => x.InDirection).OrderBy(x => x.Score).FirstOrDefault();
        if (next.Control != null)
            FocusController(next.Control);
        else if (dx < 0)
        {
            padInPage = false;
            if (padIndex < navigation.Count)
                navigation[padIndex].Focus();
        }
    }

    /// <summary>
    /// Runs a controller-triggered action and reports its exception, so the polling timer never
    /// sees it.
    /// </summary>
    private void RunControllerAction(Action action)
    {
        try { action(); } catch (Exception ex) { Report(ex.Message); }
    }

    /// <summary>
    /// An explicit colour of scarlet or violet wins. Any other value reads build/setup_info.json
    /// under the target and picks scarlet when the text contains "scarlet". A missing or unreadable
    /// file gives violet.
    /// </summary>
    private bool Scarlet()
    {
        if (state.Colour == "scarlet")
            return true;
        if (state.Colour == "violet")
            return false;
        // The file is read again on every call, so the result follows a newly finished build
        // without caching.
        try { return File.ReadAllText(Path.Combine(state.Target, "build", "setup_info.json")).Contains("scarlet"); }
        catch { return false; }
    }

    /// <summary>
    /// Bytes of the edition's icon asset, handed to Install calls that run on background threads.
    /// </summary>
    private byte[] EditionIcon()
    {
        const string resource = "avares://ValteRen-Launcher-Linux/Assets/icon-";
        using var stream = AssetLoader.Open(new Uri(resource + (Scarlet() ? "scarlet" : "violet") + ".png"));
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Brings the window icon, sidebar logo, title colour and current highlight in line with
    /// Scarlet() after a build or a colour change.
    /// </summary>
    private void ApplyEdition()
    {
        string edition = Scarlet() ? "scarlet" : "violet";
        Icon = new WindowIcon(AssetLoader.Open(new Uri($"avares://ValteRen-Launcher-Linux/Assets/icon-{edition}.png")));
        sidebarLogo.Source = Art($"icon-{edition}.png");
        brandTitle.Foreground = Brush.Parse(Scarlet() ? "#FFA9B4" : "#C9ADFF");
        // Only the highlighted entry is recoloured. SelectNavigation assigns the shared
        // Brushes.Transparent instance, so a reference check is enough to tell the two apart.
        foreach (var link in navigation)
            if (!ReferenceEquals(link.Background, Brushes.Transparent))
                link.Background = Brush.Parse(Scarlet() ? "#4A2635" : "#34284D");
    }

    /// <summary>
    /// Builds the Home view. Unlike the other pages it sets page.Content itself and does not change
    /// the sidebar highlight or the frame target.
    /// </summary>
    private void Home()
    {
        bool installed = File.Exists(Install.Game(state.Target));
        // Not installed yet, StartGame sends the user to Setup, which is why the label changes.
        var play = Action(installed ? "▶  Play" : "Set up now", () =>
        {
            StartGame();
            return Task.CompletedTask;
        }, true);
        // Kept for the controller's Play slot, which focuses this button.
        homePlay = play;
        var hero = new Grid { RowDefinitions = RowDefinitions.Parse("*,Auto") };
        var banner = new Image
        {
            Source = Art($"banner-{(Scarlet() ? "scarlet" : "violet")}.jpg"),
            Stretch = Stretch.UniformToFill
        };
        Grid.SetRowSpan(banner, 2);
        hero.Children.Add(banner);
        // The logo's corner follows the edition: top-left for scarlet, top-right for violet.
        hero.Children.Add(new Image
        {
            Source = Art($"logo-{(Scarlet() ? "scarlet" : "violet")}.png"),
            Width = 230,
            Height = 125,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = Scarlet() ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = Scarlet() ? new Thickness(24, 12, 0, 0) : new Thickness(0, 12, 24, 0)
        });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18)
        };
        actions.Children.Add(play);
        actions.Children.Add(Action("Open game folder", () =>
        {
            // An IOException reaches Action and is reported as the status.
            if (!Directory.Exists(state.Target))
                throw new IOException("Set up the game first.");
            Install.Open(state.Target);
            return Task.CompletedTask;
        }));
        Grid.SetRow(actions, 1);
        hero.Children.Add(actions);
        if (installed)
        {
            // DLC counts as installed when game/dlc exists and has at least one subfolder.
            bool dlcInstalled = Directory.Exists(Path.Combine(state.Target, "game", "dlc")) &&
                Directory.EnumerateDirectories(Path.Combine(state.Target, "game", "dlc")).Any();
            var ready = Text("✓  Native Linux game     ·     " + (dlcInstalled ? "DLC installed" : "No DLC"),
                13, "#FFFFFF");
            ready.Background = Brush.Parse("#AA1B1728");
            ready.Padding = new Thickness(10, 7);
            ready.HorizontalAlignment = HorizontalAlignment.Left;
            ready.VerticalAlignment = VerticalAlignment.Bottom;
            ready.Margin = new Thickness(18);
            Grid.SetRow(ready, 1);
            hero.Children.Add(ready);
        }

        var heroPreview = new Border
        {
            Height = 315,
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Child = hero
        };
        var home = Stack(heroPreview);

        home.Children.Add(Text(
            "Controller: use the D-pad or left stick to move, the confirm button to select, and Start to launch.",
            12,
            "#B9AECF"));
        var help = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left };
        (string Text, string Url)[] links =
        {
            ("Requirements", RequirementsUrl),
            ("Troubleshooting", TroubleshootingUrl),
            ("Open GitHub issues", IssuesListUrl),
            ("Contribute on GitHub", PullRequestsUrl)
        };
        foreach (var (text, url) in links)
        {
            var button = Action(text, () =>
            {
                Install.Open(url);
                return Task.CompletedTask;
            });
            button.Margin = new Thickness(0, 0, 10, 4);
            help.Children.Add(button);
        }

        var helpPanel = new StackPanel { Spacing = 10 };
        helpPanel.Children.Add(Text("Quick help", 19));
        helpPanel.Children.Add(Text("Linux is experimental. Build from your own Scarlet or Violet files with update 4.0.0 (prod.keys are needed except for a .nup alone). An x86-64 Linux PC with glibc 2.38+, a current Vulkan 1.3 driver, and about 30 GB free to build are required; 16 GB RAM is recommended.",
            14, "#C1B7D1"));
        helpPanel.Children.Add(help);
        home.Children.Add(new Border
        {
            Background = Brush.Parse("#211E32"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Child = helpPanel
        });
        // The team card appears only when team.json exists and parses to at least one member.
        var teamCard = TeamCards();
        if (teamCard != null)
            home.Children.Add(teamCard);
        home.Children.Add(Card(Stack(
            Text(installed ? "Game ready to play" : "Your next adventure starts here", 20),
            Text(state.Target, 13, "#B9AECF"),
            Text(installed ? "Your installed edition is ready in the Linux launcher." : "Build PokiNative from your own game files in Setup.", 14, "#C1B7D1"))));
        home.Children.Add(Card(Stack(Text("Your edition. Your PC.", 20),
            Text("Manage graphics, controller settings and saves from the sidebar.", 14, "#C1B7D1"),
            Action(installed ? "Repair installation" : "Set up installation", () => { Setup(); return Task.CompletedTask; }))));
        // Keeps only the Action buttons under the new Home content, the same way Page does.
        operations.RemoveAll(o => !home.IsLogicalAncestorOf(o));
        page.Content = home;
    }

    /// <summary>
    /// Reads the profile's team.json and builds up to six member cards with sprite, nickname, shiny
    /// star and level. It returns null when the file is missing, holds no members, or anything in
    /// it fails to parse.
    /// </summary>
    private Control? TeamCards()
    {
        string path = Path.Combine(Install.Profile(state.Target), "team.json");
        if (!File.Exists(path))
            return null;
        try
        {
            var sprites = new Dictionary<(int Species, int Form), string>();
            string icons = Path.Combine(state.Target, "build", "game", "icons");
            // Each catalog line "<species> <form> <name>" maps that pair to icons/<name>.png.
            // Lines without exactly three fields or with non-numeric numbers are skipped, and
            // TryAdd keeps the first line for a repeated pair.
            string catalog = Path.Combine(icons, "catalog.txt");
            if (File.Exists(catalog))
                foreach (var line in File.ReadLines(catalog))
                {
                    var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length == 3 && int.TryParse(fields[0], out int species) &&
                        int.TryParse(fields[1], out int formIndex))
                        sprites.TryAdd((species, formIndex), Path.Combine(icons, fields[2] + ".png"));
                }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // team must be an array, and species, nickname and level are required. A missing
            // required property throws and hides the whole card through the catch below.
            foreach (var member in document.RootElement.GetProperty("team").EnumerateArray().Take(6))
            {
                int species = member.GetProperty("species").GetInt32();
                // form and shiny are optional and default to 0 and false.
                int form = member.TryGetProperty("form", out var formElement) ? formElement.GetInt32() : 0;
                string nickname = member.GetProperty("nickname").GetString() ?? "?";
                int level = member.GetProperty("level").GetInt32();
                bool shiny = member.TryGetProperty("shiny", out var shinyElement) && shinyElement.GetBoolean();
                var stack = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
                // A missing form falls back to the species' form-0 sprite. Without either, or when
                // the file is absent, the nickname's first letter, upper-cased, stands in, and an
                // empty nickname shows "?".
                if (sprites.TryGetValue((species, form), out string? spritePath) ||
                    sprites.TryGetValue((species, 0), out spritePath))
                {
                    if (File.Exists(spritePath))
                        stack.Children.Add(new Image
                        {
                            Source = new Bitmap(spritePath),
                            Width = 92,
                            Height = 92,
                            Stretch = Stretch.Uniform
                        });
                    else
                        stack.Children.Add(Text(nickname.Length > 0 ? nickname[..1].ToUpperInvariant() : "?", 34,
                            Scarlet() ? "#FFA9B4" : "#C9ADFF"));
                }
                else
                    stack.Children.Add(Text(nickname.Length > 0 ? nickname[..1].ToUpperInvariant() : "?", 34,
                        Scarlet() ? "#FFA9B4" : "#C9ADFF"));
                stack.Children.Add(Text((shiny ? "★  " : "") + nickname, 13));
                stack.Children.Add(Text("Lv. " + level, 12, "#88D6DF"));
                row.Children.Add(new Border
                {
                    Width = 120,
                    MinHeight = 158,
                    Padding = new Thickness(8),
                    Background = Brush.Parse("#25203C"),
                    CornerRadius = new CornerRadius(12),
                    Child = stack
                });
            }
            // Returns null for an empty team array, so no empty section is shown.
            return row.Children.Count == 0 ? null
                : Stack(Text("YOUR TEAM", 12, "#B49CE1"), row);
        }
        catch { return null; }
    }

    /// <summary>
    /// Starts the game from the install's start info. The exit code is reported later through the
    /// UI thread, because Process.Exited is raised on another thread.
    /// </summary>
    private void ProcessGame()
    {
        var process = Process.Start(Install.StartInfo(state.Target, state.DeckControls))
            ?? throw new IOException("Could not start the game.");
        Report("PokiNative started.");
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
            Report($"PokiNative exited (code {process.ExitCode})."));
    }

    /// <summary>
    /// Does nothing while a job runs. Without an installed game it opens Setup, and it throws while
    /// the game is already running so the caller reports it.
    /// </summary>
    private void StartGame()
    {
        if (busy)
            return;
        if (!File.Exists(Install.Game(state.Target)))
        {
            Setup();
            Report("Set up the game or select its installation folder first.");
            return;
        }
        if (Install.GameRunning)
            throw new IOException("PokiNative is already running.");
        ProcessGame();
    }

    /// <summary>
    /// Labelled text box with Browse for one Setup path. The value is saved to UserState when the
    /// box loses focus or a file is picked, and the box is registered in inputs under key.
    /// </summary>
    private Control Pick(string key, string title, string value, bool folder, Action<string> save, params string[] extensions)
    {
        var box = new TextBox { Text = value, Watermark = title, IsEnabled = !busy, MinWidth = 100 };
        inputs[key] = box;
        // Typed text is trimmed and saved when the box loses focus. Only I/O and permission errors
        // are caught, and both are reported.
        box.LostFocus += (_, _) =>
        {
            try
            {
                save(box.Text?.Trim() ?? "");
                state.Save();
            }
            catch (IOException ex) { Report(ex.Message); }
            catch (UnauthorizedAccessException ex) { Report(ex.Message); }
        };
        // A folder field with extensions, firmware here, gets a separate ZIP… button beside the
        // folder picker. The target folder has no extensions and gets only the folder picker.
        bool includeZip = folder && extensions.Length > 0;
        async Task Browse(bool chooseFolder)
        {
            string? chosen;
            if (chooseFolder)
            {
                var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
                var folders = await StorageProvider.OpenFolderPickerAsync(options);
                chosen = folders.FirstOrDefault()?.Path.LocalPath;
            }
            else
            {
                var options = new FilePickerOpenOptions
                {
                    Title = title,
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType(title)
                        {
                            // Extensions become glob patterns: "xci", "nsp" and "nup" give
                            // "*.xci", "*.nsp" and "*.nup".
                            Patterns = extensions.Select(e => "*." + e).ToArray()
                        }
                    }
                };
                var files = await StorageProvider.OpenFilePickerAsync(options);
                chosen = files.FirstOrDefault()?.Path.LocalPath;
            }
            // Cancelling the picker leaves the box and the state unchanged.
            if (chosen != null)
            {
                box.Text = chosen;
                save(chosen);
                state.Save();
            }
        }
        var browse = Action(includeZip ? "Folder…" : "Browse …", () => Browse(folder));
        var buttons = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(includeZip ? "*,Auto,Auto" : "*,Auto"), ColumnSpacing = 10 };
        buttons.Children.Add(box);
        Grid.SetColumn(browse, 1);
        buttons.Children.Add(browse);
        if (includeZip)
        {
            var archive = Action("ZIP…", () => Browse(false));
            Grid.SetColumn(archive, 2);
            buttons.Children.Add(archive);
        }
        return Stack(Text(title, 13, "#C1B7D1"), buttons);
    }

    /// <summary>
    /// Renders the Setup page: target folder, game file paths, build button and, for an existing
    /// install, cleanup. inputs is rebuilt so that Build reads the boxes on screen.
    /// </summary>
    private void Setup()
    {
        SelectNavigation(1);
        // Old boxes from a previous render are dropped, so inputs always points at the boxes shown
        // now.
        inputs.Clear();
        var fields = new List<Control>
        {
            Card(Stack(
                Text("Installation folder", 20),
                Pick("target", "Folder for PokiNative", state.Target, true, v => state.Target = v))),

            Card(Stack(
                Text("Your game files", 20),
                Pick("base", "Base game (.xci, .nsp, or .nup)", state.Base, false, v => state.Base = v, "xci", "nsp", "nup"),
                Pick("update", "Update (.nsp; required unless using .nup)", state.Update, false, v => state.Update = v, "nsp"),
                Pick("keys", "Your console's prod.keys (not needed for a .nup alone)", state.Keys, false, v => state.Keys = v, "keys"),
                Pick("firmware", "Firmware folder or .zip (optional; without it NSP or NUP use free fonts, no button icons)", state.Firmware, true, v => state.Firmware = v, "zip"),
                Pick("dlc", "DLC (.nsp, optional)", state.Dlc, false, v => state.Dlc = v, "nsp"))),

            Card(Stack(
                Text("Ready to build", 20),
                Text("The AppImage includes the compiler, Python, and required development files. Select your own game files and allow at least 30 GB of free disk space. The first build can take a while.", 14, "#C1B7D1"))),

            Action("Install / update / repair", Build, true)
        };
        // The cleanup card appears only when a built game exists to keep.
        if (File.Exists(Install.Game(state.Target)))
            fields.Add(Card(Stack(
                Text("Free disk space", 20),
                Text("Remove generated code, compiler files, and build-only source files. The game, game data, settings, saves, and shader caches stay.", 14, "#C1B7D1"),
                Action("Clean setup files", ConfirmCleanupBuildFiles))));
        Page("Setup", "Build your game on Linux", fields.ToArray());
    }

    /// <summary>
    /// Renders the NUP packing page. Its paths live in the pack fields rather than in UserState, so
    /// they persist across visits but not across launches.
    /// </summary>
    private void Tools()
    {
        SelectNavigation(7);
        packFields.Clear();
        // On the first visit the fields start from Setup's saved paths; later edits stay
        // independent of Setup.
        if (!packInitialized)
        {
            packBase = state.Base;
            packUpdate = state.Update;
            packDlc = state.Dlc;
            packInitialized = true;
        }
        var baseGame = Pick("Base game (.xci or .nsp)", packBase, false, v => packBase = v, out var baseBox, "xci", "nsp");
        var update = Pick("Update (.nsp)", packUpdate, false, v => packUpdate = v, out var updateBox, "nsp");
        var dlc = Pick("DLC (.nsp, optional)", packDlc, false, v => packDlc = v, out var dlcBox, "nsp");
        var output = Pick("Output NUP", packOutput, true, v => packOutput = v, out var outputBox, "nup");
        var compress = new CheckBox { Content = "Compress with zstd", IsChecked = packCompress, IsEnabled = !busy };
        compress.IsCheckedChanged += (_, _) => packCompress = compress.IsChecked == true;
        packFields.Add(compress);
        // packLog is reused, so it is detached from the Border of the previous render before the
        // new Card takes it.
        if (packLog.Parent is Border packLogHost)
            packLogHost.Child = null;

        // Packing reads the Setup state's target and keys, and the trimmed contents of the four
        // boxes plus the checkbox.
        Page("Tools", "Pack a standard NUP archive",
            Card(Stack(
                Text("Pack NUP", 20),
                Text("Uses the installation folder and prod.keys selected in Setup. Packing needs substantial free space and can take a long time.", 14, "#C1B7D1"),
                baseGame,
                update,
                dlc,
                output,
                compress,
                Action("Pack NUP", () => PackNup(
                    baseBox.Text?.Trim() ?? "",
                    updateBox.Text?.Trim() ?? "",
                    dlcBox.Text?.Trim() ?? "",
                    outputBox.Text?.Trim() ?? "",
                    compress.IsChecked == true),
                    true))),
            Card(packLog));
    }

    /// <summary>
    /// Tools version of Pick: no inputs key, no UserState save, and an output mode with a save
    /// dialog.
    /// </summary>
    private Control Pick(string title, string initial, bool output, Action<string> save, out TextBox box, params string[] extensions)
    {
        var input = new TextBox { Text = initial, Watermark = title, IsEnabled = !busy, MinWidth = 100 };
        box = input;
        packFields.Add(input);
        // Every text change updates the backing pack field, including text set by the Browse
        // dialogs below, so the value survives a page switch.
        input.TextChanged += (_, _) => save(input.Text ?? "");
        async Task Browse()
        {
            // The output field uses a save dialog that suggests game.nup; cancelling leaves the
            // text as it is.
            if (output)
            {
                var options = new FilePickerSaveOptions
                {
                    Title = title,
                    SuggestedFileName = "game.nup",
                    DefaultExtension = "nup",
                    FileTypeChoices = new[] { new FilePickerFileType(title) { Patterns = new[] { "*.nup" } } }
                };
                var file = await StorageProvider.SaveFilePickerAsync(options);
                if (file != null)
                    input.Text = file.Path.LocalPath;
                return;
            }
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType(title) { Patterns = extensions.Select(e => "*." + e).ToArray() } }
            });
            var picked = files.FirstOrDefault();
            if (picked != null)
                input.Text = picked.Path.LocalPath;
        }
        var browse = Action("Browse …", Browse);
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 10 };
        grid.Children.Add(input);
        Grid.SetColumn(browse, 1);
        grid.Children.Add(browse);
        return Stack(Text(title, 13, "#C1B7D1"), grid);
    }

    /// <summary>
    /// Validates the paths, then runs the packing script with the install's Python and streams its
    /// output into packLog and the log. It disables the UI until the script finishes, and on
    /// success writes the log next to the output file.
    /// </summary>
    private async Task PackNup(string basePath, string update, string dlc, string output, bool compress)
    {
        if (busy)
            return;
        // Validation runs before busy is set, so an error is thrown to Action and reported with
        // nothing disabled.
        string? error = NupPacking.Validate(state.Target, basePath, update, dlc, state.Keys, output);
        if (error != null)
            throw new IOException(error);
        // Absolute paths keep the script's arguments independent of the working directory gameRoot
        // gives it. An empty DLC stays empty to mean no DLC.
        string gameRoot = Path.GetFullPath(state.Target);
        basePath = Path.GetFullPath(basePath);
        update = Path.GetFullPath(update);
        if (dlc.Length > 0)
            dlc = Path.GetFullPath(dlc);
        output = Path.GetFullPath(output);
        string keysPath = Path.GetFullPath(state.Keys);
        var arguments = NupPacking.Arguments(output, basePath, update, dlc, keysPath, compress);
        var elapsedWatch = Stopwatch.StartNew();
        void UpdateElapsed() => elapsedStatus.Text = "Elapsed: " + FormatElapsed(elapsedWatch.Elapsed);
        // Each line goes to packLog and the main log. Lines that NupPacking.Stage recognises also
        // replace the status text.
        void AppendPackLine(string line)
        {
            packLog.Text += line + Environment.NewLine;
            packLog.CaretIndex = packLog.Text.Length;
            AppendLog(line);
            string? stage = NupPacking.Stage(line);
            if (stage != null)
                status.Text = stage;
        }
        // Ticks once a second so that the elapsed display keeps moving during the run.
        var elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        elapsedTimer.Tick += (_, _) => UpdateElapsed();
        UpdateElapsed();
        elapsedTimer.Start();
        // busy and packing are set together, so the close warning names packing and other jobs
        // refuse to start.
        busy = true;
        packing = true;
        foreach (var option in operations)
            option.IsEnabled = false;
        foreach (var field in packFields)
            field.IsEnabled = false;
        foreach (var input in inputs.Values)
            input.IsEnabled = false;
        progress.IsVisible = true;
        progress.IsIndeterminate = true;
        packLog.Text = "";
        status.Text = "Starting NUP packing...";
        AppendPackLine("Starting NUP packing...");
        try
        {
            // Output lines are appended on the UI thread. Invoke waits for each append, so lines
            // arrive in order.
            await Install.Run(
                Install.Python(gameRoot),
                arguments,
                gameRoot,
                line => Dispatcher.UIThread.Invoke(() => AppendPackLine(line)));
            AppendPackLine("NUP packing completed successfully.");
            status.Text = "NUP packed successfully.";
            // The log takes the output's name with .log, so /games/game.nup gets /games/game.log.
            string logPath = Path.ChangeExtension(output, ".log");
            try
            {
                // CreateNew fails with an IOException when the log file already exists, so an old
                // log is never overwritten; the catch below reports that instead.
                using var file = new FileStream(logPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(file);
                await writer.WriteAsync(packLog.Text);
                AppendPackLine("Log saved to: " + logPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppendPackLine("NUP created, but the log could not be saved: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            // A failed run is reported in the log and the status, and is not rethrown to Action.
            AppendPackLine("NUP packing failed: " + ex.Message);
            status.Text = "NUP packing failed. See the packing log for details.";
        }
        finally
        {
            // The finally block enables everything again, whether packing succeeded or failed.
            elapsedTimer.Stop();
            elapsedWatch.Stop();
            UpdateElapsed();
            busy = false;
            packing = false;
            foreach (var option in operations)
                option.IsEnabled = true;
            foreach (var field in packFields)
                field.IsEnabled = true;
            foreach (var input in inputs.Values)
                input.IsEnabled = true;
            progress.IsVisible = false;
            progress.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, then removes build-only files in the background while busy. A failure
    /// from Install.CleanupBuildFiles still reaches Action and is reported after the finally block.
    /// </summary>
    private async Task ConfirmCleanupBuildFiles()
    {
        var yes = new Button { Content = "Clean setup files" };
        var no = new Button { Content = "Cancel" };
        var dialog = new Window
        {
            Title = "Free disk space?",
            Width = 560,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = Card(Stack(
                Text("This removes generated C, intermediate objects, copied compiler/tool files, and build source files. The game executable, required game data, settings, saves, and shader caches are preserved.", 15),
                Text("A later rebuild will take longer because those files must be unpacked and generated again. The launcher package contains the build tools, so rebuilding can work offline while that launcher is available. If you no longer have it, download it again (Internet required).", 13, "#C1B7D1"),
                yes,
                no))
        };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        // Closing the dialog without a button returns the default false, which counts as
        // cancelling.
        if (!await dialog.ShowDialog<bool>(this))
            return;
        // Checked after the dialog closes, so no cleanup starts while another job runs.
        if (busy)
            return;
        busy = true;
        foreach (var option in operations)
            option.IsEnabled = false;
        try
        {
            await Task.Run(() => Install.CleanupBuildFiles(state.Target));
            Report("Build-only files removed. The game, saves, and settings were kept.");
        }
        finally
        {
            // Pack fields and Setup inputs are enabled as well, although only the Action buttons
            // were disabled above.
            busy = false;
            foreach (var option in operations)
                option.IsEnabled = true;
            foreach (var field in packFields)
                field.IsEnabled = true;
            foreach (var input in inputs.Values)
                input.IsEnabled = true;
        }
    }

    /// <summary>
    /// Setup's button form: reads the paths from Setup's text boxes.
    /// </summary>
    private Task Build() => Build(false);

    /// <summary>
    /// Checks the inputs, saves them, and runs Install.Build in the background with cancellation.
    /// Then it pins the launcher shortcut, records timings and shows the completion view.
    /// fromSavedState skips reading Setup's boxes, for the automatic rebuild on open.
    /// </summary>
    private async Task Build(bool fromSavedState)
    {
        if (busy)
            return;
        // Cleared first, so a failed or cancelled run never leaves the completion view showing.
        buildComplete = false;
        if (!fromSavedState)
        {
            // Every box is trimmed, and a missing text becomes empty.
            state.Target = inputs["target"].Text?.Trim() ?? "";
            state.Base = inputs["base"].Text?.Trim() ?? "";
            state.Update = inputs["update"].Text?.Trim() ?? "";
            state.Keys = inputs["keys"].Text?.Trim() ?? "";
            state.Firmware = inputs["firmware"].Text?.Trim() ?? "";
            state.Dlc = inputs["dlc"].Text?.Trim() ?? "";
        }
        // A .nup base (any letter case) is treated as a source package that already contains the
        // update.
        bool sourcePackage = Path.GetExtension(state.Base).Equals(".nup", StringComparison.OrdinalIgnoreCase);
        // Example: base game.nup with no DLC, no firmware and an empty keys path passes when
        // KeysNeeded reports no need. Base game.xci with no update file fails here.
        if (!File.Exists(state.Base) || (!sourcePackage && !File.Exists(state.Update)) ||
            ((state.Keys.Length > 0 || Install.KeysNeeded(state.Base, state.Dlc, state.Firmware)) && !File.Exists(state.Keys)))
            throw new IOException("Select the base game, its update unless it is a NUP package, and prod.keys (a .nup needs them only with a DLC or a firmware).");
        // A .nup base with an update path set is refused, not silently ignored.
        if (sourcePackage && state.Update.Length > 0)
            throw new IOException("The NUP package already supplies the game update. Clear the separate update field.");
        // An empty firmware path is allowed; a path that is given must be found.
        if (state.Firmware.Length > 0 && !Install.FirmwareFound(state.Firmware))
            throw new IOException("The firmware folder or .zip was not found. Leave it empty to use the free fallback fonts.");
        if (string.IsNullOrWhiteSpace(state.Target))
            throw new IOException("Choose an installation folder.");

        // The paths are saved only after validation, so rejected input never reaches the saved
        // state.
        state.Save();
        var elapsedWatch = Stopwatch.StartNew();
        void UpdateElapsed() => elapsedStatus.Text = "Elapsed: " + FormatElapsed(elapsedWatch.Elapsed);
        var elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        elapsedTimer.Tick += (_, _) => UpdateElapsed();
        UpdateElapsed();
        elapsedTimer.Start();
        busy = true;
        foreach (var option in operations)
            option.IsEnabled = false;
        foreach (var input in inputs.Values)
            input.IsEnabled = false;
        // Created before the run so Cancel has a token to cancel; it stays alive until the finally
        // block.
        buildCancellation = new CancellationTokenSource();
        cancel.IsVisible = true;
        progress.IsVisible = true;
        progress.IsIndeterminate = true;
        // Switches to the Logs view so that progress messages are visible during the build.
        Logs();
        // Stays "failed" unless the run gets through every step below, so an exception is timed as
        // a failure.
        string runOutcome = "failed";
        try
        {
            // Messages from the build thread are posted to the UI thread and go through Report.
            await Task.Run(() => Install.Build(
                state,
                s => Dispatcher.UIThread.Post(() => Report(s)),
                buildCancellation.Token));
            // Queues an empty job behind the Report calls the build already posted, so they appear
            // before the completion steps.
            await Dispatcher.UIThread.InvokeAsync(() => { });
            var installWatch = Stopwatch.StartNew();
            string installOutcome = "completed";
            try
            {
                // A shortcut failure is reported but does not fail the build; it is timed as its
                // own launcher_install outcome.
                var iconBytes = EditionIcon();
                var shortcut = await Task.Run(() => Install.PinLauncher(state.Target, iconBytes));
                if (shortcut != null)
                    Report("Launcher shortcut created: " + shortcut);
            }
            catch (Exception ex)
            {
                installOutcome = "failed";
                Report("Game built, but launcher shortcut could not be created: " + ex.Message);
            }
            finally
            {
                installWatch.Stop();
                Install.WriteTiming(state.Target, "launcher_install", installWatch.ElapsedMilliseconds, installOutcome, Report);
            }
            // Set after the shortcut step, so the finally block below hides the progress bar and
            // the Logs call below shows the completion card.
            buildComplete = true;
            runOutcome = "completed";
            // The new build may change the edition that Scarlet() reads from setup_info.json.
            ApplyEdition();
            Report("Build complete. PokiNative is ready to play.");
            progress.Value = 100;
            progress.IsVisible = false;
            Logs();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported and swallowed. Other exceptions pass through the finally
            // block to Action, which reports them.
            Report("Build cancelled. The next run resumes after completed steps.");
        }
        finally
        {
            // Runs for success, cancellation and failure alike, so the UI is always enabled again
            // and the token released.
            elapsedTimer.Stop();
            elapsedWatch.Stop();
            UpdateElapsed();
            // A cancel request counts as cancelled even if the build finished after it was
            // pressed; otherwise the outcome is completed or failed.
            string outcome = buildCancellation.IsCancellationRequested ? "cancelled" : runOutcome;
            Install.WriteTiming(state.Target, "launcher_total", elapsedWatch.ElapsedMilliseconds, outcome, Report);
            busy = false;
            foreach (var option in operations)
                option.IsEnabled = true;
            foreach (var field in packFields)
                field.IsEnabled = true;
            foreach (var input in inputs.Values)
                input.IsEnabled = true;
            cancel.IsVisible = false;
            progress.IsIndeterminate = false;
            // After failure or cancellation the bar stays visible with its last determinate value,
            // showing where the run stopped.
            if (buildComplete)
                progress.IsVisible = false;
            buildCancellation.Dispose();
            buildCancellation = null;
        }
    }

    /// <summary>
    /// Finds the choice equal to value once spaces are removed, × becomes x, and case is ignored.
    /// For example "1920 × 1080" matches "1920x1080". An empty or whitespace value gives null.
    /// </summary>
    internal static string? MatchChoice(IEnumerable<string> choices, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        string normalized = NormalizeOptionValue(value);
        return choices.FirstOrDefault(choice => NormalizeOptionValue(choice) == normalized);
    }

    /// <summary>
    /// Spaces of every kind are removed before the other replacements, so "2560 X 1440" becomes
    /// "2560x1440".
    /// </summary>
    private static string NormalizeOptionValue(string value) =>
        new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray())
            .Replace('×', 'x')
            .ToLowerInvariant();

    /// <summary>
    /// Hours are not wrapped at a day: 26 h 3 min 5 s gives "26:03:05", and 90 minutes gives
    /// "01:30:00".
    /// </summary>
    internal static string FormatElapsed(TimeSpan elapsed) =>
        $"{(long)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

    /// <summary>
    /// Renders the Settings page from valteren.ini, then refines it in the background with the
    /// game's live settings and graphics device list. Game settings are saved only for an installed
    /// game; the launcher colour is saved in every case.
    /// </summary>
    private void Settings()
    {
        // A value that matches no choice falls back to the first choice, so every combo starts
        // with a selection.
        ComboBox Choice(string[] choices, string value) => new()
        {
            ItemsSource = choices,
            SelectedItem = MatchChoice(choices, value) ?? choices[0],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Values come from the install's build/game/valteren.ini; unset keys fall back to the
        // defaults given on each line.
        var ini = new ValteRenLauncher.Ini(Path.Combine(state.Target, "build", "game", "valteren.ini"));
        var fps = Choice(new[] { "30", "40", "45", "60", "90", "120", "144", "display" }, ini.Get("fps_limit") ?? "60");
        var size = Choice(new[] { "800x450", "854x480", "960x720", "1080x1920", "1200x800", "1280x720", "1280x800", "1440x1080", "1600x900", "1620x1080", "1920x1080", "1920x1200", "2560x1080", "2560x1440", "3440x1440", "3840x2160", "5120x1440" }, ini.Get("window_size") ?? "1280x800");
        // Render scale is editable only when build/svhost_supported.txt exists and its trimmed
        // text is exactly "1".
        bool rendererSupported = File.Exists(Path.Combine(state.Target, "build", "svhost_supported.txt")) &&
                                 File.ReadAllText(Path.Combine(state.Target, "build", "svhost_supported.txt")).Trim() == "1";
        var renderChoices = new[] { "800x450", "854x480", "1280x720", "1920x1080", "2560x1440", "3840x2160", "2560x1080", "3440x1440", "5120x1440", "1440x1080", "1620x1080", "1920x1200", "1080x1920" };
        var currentScale = ini.Get("output_res") ?? "1920x1080";
        // A saved scale outside the list shows as 1920x1080 rather than as the first choice.
        var renderScale = Choice(renderChoices, renderChoices.Contains(currentScale) ? currentScale : "1920x1080");
        renderScale.IsEnabled = rendererSupported;
        var upscaler = Choice(new[] { "fsr", "bilinear" }, ini.Get("upscaler") ?? "fsr");
        var shadow = Choice(new[] { "0", "2048", "3072", "4096", "off" }, ini.Get("shadow_res") ?? "0");
        var ao = Choice(new[] { "0", "1", "2", "3" }, ini.Get("ao") ?? "0");
        var indirectLight = Choice(new[] { "0", "1", "2", "3" }, ini.Get("indirect_light") ?? "0");
        var population = Choice(new[] { "switch", "switch2", "enhanced", "extreme" }, ini.Get("population") ?? "switch");
        // Caps a saved number at maximum. For example people_shown 60 gives "48". Values at or
        // below the cap, and non-numeric values, pass through unchanged.
        string BoundedSetting(string key, int maximum, string fallback) =>
            int.TryParse(ini.Get(key), out int saved) && saved > maximum
                ? maximum.ToString()
                : ini.Get(key) ?? fallback;
        var peopleShown = Choice(new[] { "12", "24", "36", "48" }, BoundedSetting("people_shown", 48, "12"));
        string[] peopleLevels = { "1", "2", "4", "6", "8", "10" };
        string[] pokemonLevels = { "1", "2", "4", "6", "8" };
        var peopleDetail = Choice(new[] { "Game (8 m)", "16 m", "32 m", "48 m", "64 m", "80 m" }, "Game (8 m)");
        var pokemonDetail = Choice(new[] { "Game (10 m)", "20 m", "40 m", "60 m", "80 m" }, "Game (10 m)");
        // Saved levels map to list positions. people_detail "4" is index 2, shown as "32 m". An
        // unknown level gives IndexOf -1, which Math.Max turns into 0, the game default.
        peopleDetail.SelectedIndex = Math.Max(0, Array.IndexOf(peopleLevels, BoundedSetting("people_detail", 10, "1")));
        pokemonDetail.SelectedIndex = Math.Max(0, Array.IndexOf(pokemonLevels, BoundedSetting("pokemon_detail", 8, "1")));
        var performancePreset = Choice(ValteRenLauncher.PerformancePresets.Names, "Balanced");
        string coreLazy = ini.Get("core_lazy") ?? "1";
        string acquireAhead = ini.Get("acquire_ahead") ?? "1";
        // With both keys at their default "1", stutter reduction shows as aggressive. core_lazy
        // "0" with acquire_ahead "1" gives standard, and both "0" give off.
        var stutter = Choice(new[] { "off", "standard", "aggressive" }, coreLazy != "0" ? "aggressive" : acquireAhead != "0" ? "standard" : "off");
        var runAhead = Choice(new[] { "0", "1", "2", "3" }, ini.Get("run_ahead") ?? "0");
        bool hasGame = File.Exists(Install.Game(state.Target));
        performancePreset.IsEnabled = hasGame;
        // Applying a preset only changes the controls on this page; nothing is written until Save
        // settings.
        var performanceApply = Action("Apply preset", () =>
        {
            var settings = ValteRenLauncher.PerformancePresets.Get(performancePreset.SelectedItem as string);
            shadow.SelectedItem = settings.ShadowResolution;
            ao.SelectedItem = settings.AmbientOcclusion;
            indirectLight.SelectedItem = settings.IndirectLight;
            population.SelectedItem = settings.Population;
            peopleShown.SelectedItem = settings.PeopleShown;
            peopleDetail.SelectedIndex = Array.IndexOf(peopleLevels, settings.PeopleDetail);
            pokemonDetail.SelectedIndex = Array.IndexOf(pokemonLevels, settings.PokemonDetail);
            stutter.SelectedItem = settings.StutterReduction;
            runAhead.SelectedItem = settings.RunAhead;
            Report((performancePreset.SelectedItem as string) + " preset selected. Click Save settings to apply it.");
            return Task.CompletedTask;
        });
        performanceApply.IsEnabled = hasGame;
        // With no saved value the box starts checked on Windows and unchecked elsewhere.
        var replayAsync = new CheckBox { Content = "Replay command buffers on a second thread", IsChecked = (ini.Get("replay_async") ?? (OperatingSystem.IsWindows() ? "1" : "0")) == "1" };
        var present = Choice(new[] { "mailbox", "fifo", "immediate" }, ini.Get("vk_present") ?? "mailbox");
        var overlay = Choice(new[] { "off", "fps", "full" }, ini.Get("perf_overlay") ?? "off");
        // Only the automatic (empty) entry at first. DetectGpus fills in the devices the game
        // reports.
        var gpu = Choice(new[] { "" }, ini.Get("gpu_name") ?? "");
        var colour = Choice(new[] { "auto", "violet", "scarlet" }, state.Colour);
        // The colour is saved and applied as soon as it changes, without Save settings.
        colour.SelectionChanged += (_, _) =>
        {
            if (colour.SelectedItem is not string value)
                return;
            state.Colour = value;
            state.Save();
            ApplyEdition();
        };
        // A saved sharpness outside 0–100 is clamped; a missing or non-numeric one starts at 80.
        var sharpness = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = int.TryParse(ini.Get("sharpness"), out int sharpnessValue)
                ? Math.Clamp(sharpnessValue, 0, 100) : 80
        };
        var handheld = new CheckBox { Content = "Handheld mode (720p, lower GPU load)", IsChecked = ini.Get("operation_mode") == "handheld" };
        var fullscreen = new CheckBox { Content = "Fullscreen", IsChecked = ini.Get("fullscreen") == "1" };
        // Window size applies only in windowed mode, so it is disabled while Fullscreen is
        // checked.
        size.IsEnabled = !fullscreen.IsChecked.GetValueOrDefault();
        fullscreen.IsCheckedChanged += (_, _) => size.IsEnabled = !fullscreen.IsChecked.GetValueOrDefault();
        var noExclusives = new CheckBox { Content = "All version-exclusive Pokémon", IsChecked = ini.Get("no_exclusives") == "1" };
        var noTradeEvo = new CheckBox { Content = "Trade evolutions without trading", IsChecked = ini.Get("no_trade_evo") == "1" };
        var safeSubmit = new CheckBox { Content = "Submit GPU work immediately (compatibility)", IsChecked = ini.Get("submit_defer") == "0" };
        var keepHotMemory = new CheckBox { Content = "Keep hot memory active (compatibility)", IsChecked = ini.Get("hot_cool") == "0" };
        var fsr2 = new CheckBox { Content = "AMD FSR 2 (temporal anti-aliasing)", IsChecked = ini.Get("fsr2") == "1" };
        // The window-size output option depends on the temporal option above and is enabled only
        // with it.
        var fsr2Window = new CheckBox { Content = "FSR 2 output at window size (when larger than the scene)", IsChecked = ini.Get("fsr2_out") == "window", IsEnabled = fsr2.IsChecked.GetValueOrDefault() };
        fsr2.IsCheckedChanged += (_, _) => fsr2Window.IsEnabled = fsr2.IsChecked.GetValueOrDefault();
        // Every control goes into one card, in the order the user scrolls through them.
        Page("Settings", "Display and performance",
            Card(Stack(
                Text("Performance preset", 14),
                performancePreset,
                performanceApply,
                Text("Presets adjust shadows, lighting, population, model detail, stutter reduction and run-ahead. Resolution, upscaling, FPS and frame generation stay unchanged; click Save settings to apply. Quality may reduce performance or increase memory use.", 13, "#B9AECF"),
                Text("FPS limit", 14),
                fps,
                Text("Window size (windowed mode)", 14),
                size,
                Text("Fullscreen uses the monitor size; Render scale remains independent.", 13, "#B9AECF"),
                Text("Render scale", 14),
                renderScale,
                Text(rendererSupported ? "The game renders at this size and fits it to the window. Other aspect ratios are experimental." : "Render scale needs a Violet 4.0.0 build with the resolution patch.", 13, "#B9AECF"),
                Text("New game: use 1920 x 1080 through character creation, then change Render scale and restart. Other sizes can misplace the preview and ID photo.", 13, "#B9AECF"),
                Text("Frame sync", 14),
                present,
                Text("Graphics card (blank = automatic)", 14),
                gpu,
                Text("Upscaling", 14),
                upscaler,
                Text("FSR sharpness", 14),
                sharpness,
                fsr2,
                fsr2Window,
                Text("FSR 2 may leave trails on moving objects. It does not change the game's GPU pool or shadows.", 13, "#B9AECF"),
                fullscreen,
                handheld,
                Text("Performance overlay", 14),
                overlay,
                Text("Shadow quality (0 = original)", 14),
                shadow,
                Text("Ambient occlusion (0 = off; 1-3 quality)", 14),
                ao,
                Text("Indirect light (0 = off; 1-3 quality)", 14),
                indirectLight,
                Text("Screen-space GPU effects; the game's memory pools stay unchanged.", 13, "#B9AECF"),
                Text("Wild Pokémon", 14),
                population,
                Text("Town people shown", 14),
                peopleShown,
                Text("How many static town people can have models at once. Higher counts may need more memory.", 13, "#B9AECF"),
                Text("People detail", 14),
                peopleDetail,
                Text("Pokémon detail", 14),
                pokemonDetail,
                Text("Minimum full-detail distance; an LOD mod may already use more. Spawning is separate.", 13, "#B9AECF"),
                Text("Stutter reduction", 14),
                stutter,
                Text("Run-ahead", 14),
                runAhead,
                Text("Holds up to N GPU submissions in flight where the game waits for the display each frame; the game's Advanced tab changes it too.", 13, "#B9AECF"),
                replayAsync,
                safeSubmit,
                keepHotMemory,
                Text("Keep hot memory active sets hot_cool = 0; turning it off restores 300. It may reduce performance over longer play.", 13, "#B9AECF"),
                noExclusives,
                noTradeEvo,
                Text("Launcher colour", 14),
                colour,
                Action("Save settings", () =>
                {
                    // Without a built game only the launcher colour below is saved; the game
                    // settings wait until installation.
                    if (File.Exists(Install.Game(state.Target)))
                        Install.SaveSettings(state.Target, fps.SelectedItem as string, size.SelectedItem as string,
                            handheld.IsChecked == true, upscaler.SelectedItem as string, present.SelectedItem as string,
                            overlay.SelectedItem as string, fullscreen.IsChecked == true, shadow.SelectedItem as string,
                            population.SelectedItem as string, noExclusives.IsChecked == true, noTradeEvo.IsChecked == true,
                            stutter.SelectedItem as string, (int)sharpness.Value, gpu.SelectedItem as string, safeSubmit.IsChecked == true,
                            fsr2.IsChecked == true, fsr2Window.IsChecked == true,
                            peopleLevels[peopleDetail.SelectedIndex], pokemonLevels[pokemonDetail.SelectedIndex], peopleShown.SelectedItem as string,
                            ao.SelectedItem as string, indirectLight.SelectedItem as string, keepHotMemory.IsChecked == true,
                            renderScale.SelectedItem as string, runAhead.SelectedItem as string, replayAsync.IsChecked == true);
                    // A colour of null, from an empty selection, is handled by Scarlet() as
                    // automatic.
                    state.Colour = colour.SelectedItem as string;
                    state.Save();
                    ApplyEdition();
                    Report(File.Exists(Install.Game(state.Target))
                        ? "Settings saved. They apply the next time the game starts."
                        : "Launcher settings saved. Game settings can be saved after installation.");
                    return Task.CompletedTask;
                }, true))));
        // Runs in the background without being awaited; the combo stays disabled until the probe
        // finishes.
        DetectGpus(gpu, ini.Get("gpu_name") ?? "");

        // Replaces the ini-based values with the settings the game itself reports, when the probe
        // succeeds. Only values that come from the profile or from defaults are used.
        async Task PrefillLiveSettings(string exe)
        {
            var probed = await ProbeSettings(exe);
            if (probed == null)
                return;
            // Values from sources other than profile or default are skipped, and so are disabled
            // combo boxes such as an unsupported render scale.
            void Pick(ComboBox c, string key, string[] choices)
            {
                if (!c.IsEnabled || !probed.TryGetValue(key, out var setting) || setting.Value == "")
                    return;
                if (setting.Source is not ("profile" or "default"))
                    return;
                // A reported value missing from the list is appended as an extra choice, so it can
                // be shown and saved unchanged; a normalised match reuses the list's spelling.
                string value = MatchChoice(choices, setting.Value) ?? setting.Value;
                c.ItemsSource = choices.Any(choice => NormalizeOptionValue(choice) == NormalizeOptionValue(setting.Value))
                    ? choices
                    : choices.Append(setting.Value).ToArray();
                c.SelectedItem = value;
            }
            Pick(fps, "FPS_LIMIT", new[] { "30", "40", "45", "60", "90", "120", "144", "display" });
            Pick(size, "WINDOW_SIZE",
                new[] { "800x450", "854x480", "960x720", "1080x1920", "1200x800", "1280x720",
                        "1280x800", "1440x1080", "1600x900", "1620x1080", "1920x1080", "1920x1200",
                        "2560x1080", "2560x1440", "3440x1440", "3840x2160", "5120x1440" });
            Pick(upscaler, "UPSCALER", new[] { "fsr", "bilinear" });
            Pick(present, "VK_PRESENT", new[] { "mailbox", "fifo", "immediate" });
            Pick(overlay, "PERF_OVERLAY", new[] { "off", "fps", "full" });
            Pick(shadow, "SHADOW_RES", new[] { "0", "2048", "3072", "4096", "off" });
            Pick(ao, "AO", new[] { "0", "1", "2", "3" });
            Pick(indirectLight, "INDIRECT_LIGHT", new[] { "0", "1", "2", "3" });
            Pick(population, "POPULATION", new[] { "switch", "switch2", "enhanced", "extreme" });
            Pick(peopleShown, "PEOPLE_SHOWN", new[] { "12", "24", "36", "48" });
            Pick(runAhead, "RUN_AHEAD", new[] { "0", "1", "2", "3" });
            // The check states apply the same source filter as the combo boxes, and fullscreen
            // also updates whether window size is editable.
            if (probed.TryGetValue("FULLSCREEN", out var fullscreenSetting) &&
                fullscreenSetting.Source is "profile" or "default" && fullscreenSetting.Value != "")
            {
                fullscreen.IsChecked = fullscreenSetting.Value == "1";
                size.IsEnabled = fullscreenSetting.Value != "1";
            }
            if (probed.TryGetValue("OPERATION_MODE", out var modeSetting) &&
                modeSetting.Source is "profile" or "default" && modeSetting.Value != "")
                handheld.IsChecked = modeSetting.Value == "handheld";
            if (probed.TryGetValue("REPLAY_ASYNC", out var replaySetting) &&
                replaySetting.Source is "profile" or "default" && replaySetting.Value != "")
                replayAsync.IsChecked = replaySetting.Value == "1";
        }

        // The probe runs only for an installed game and is not awaited; the page stays usable
        // meanwhile.
        string gameExe = Install.Game(state.Target);
        if (File.Exists(gameExe))
            _ = PrefillLiveSettings(gameExe);
    }

    /// <summary>
    /// Renders the controller settings. The deck checkbox goes to UserState, while layout, stick
    /// and camera options go to valteren.ini's input section.
    /// </summary>
    private void Controls()
    {
        var ini = new ValteRenLauncher.Ini(Path.Combine(state.Target, "build", "game", "valteren.ini"));
        var deck = new CheckBox { Content = "Steam Deck controls", IsChecked = state.DeckControls };
        // Only "nintendo" and "xbox" are kept from the ini; anything else shows as auto.
        var layout = new ComboBox
        {
            ItemsSource = new[] { "auto", "nintendo", "xbox" },
            SelectedItem = ini.Get("pad_layout") is "nintendo" or "xbox" ? ini.Get("pad_layout") : "auto",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var swap = new CheckBox { Content = "Swap movement and camera sticks", IsChecked = ini.Get("stick_swap") == "1" };
        var invertX = new CheckBox { Content = "Invert camera horizontally", IsChecked = ini.Get("camera_invert_x") == "1" };
        var invertY = new CheckBox { Content = "Invert camera vertically", IsChecked = ini.Get("camera_invert_y") == "1" };
        // A saved dead zone is clamped to 0–50; a missing or non-numeric one starts at 8.
        var dead = new Slider
        {
            Minimum = 0,
            Maximum = 50,
            Value = int.TryParse(ini.Get("stick_deadzone"), out int dz) ? Math.Clamp(dz, 0, 50) : 8
        };
        var apply = Action("Save controls", () =>
        {
            // The deck preference is saved even when no game is installed, before the game checks
            // below.
            state.DeckControls = deck.IsChecked == true;
            state.Save();
            if (File.Exists(Install.Game(state.Target)))
            {
                // The ini is not written while the game runs; the IOException is reported by
                // Action after the deck setting has already been saved.
                if (Install.GameRunning)
                    throw new IOException("Close the game before saving controls.");

                // Opens the file again instead of reusing ini, so the save starts from the file's
                // current contents.
                var file = new ValteRenLauncher.Ini(Path.Combine(state.Target, "build", "game", "valteren.ini"));
                file.Set("input", "pad_layout", layout.SelectedItem as string);
                file.Set("input", "stick_swap", swap.IsChecked == true ? "1" : "0");
                file.Set("input", "camera_invert_x", invertX.IsChecked == true ? "1" : "0");
                file.Set("input", "camera_invert_y", invertY.IsChecked == true ? "1" : "0");
                // The slider's value is truncated to a whole percentage, so 8.9 is saved as "8".
                file.Set("input", "stick_deadzone", ((int)dead.Value).ToString());
                file.Save();
            }
            Report("Controls saved. Restart the game to apply the Steam Deck mode.");
            return Task.CompletedTask;
        }, true);
        Page("Controls", "Controller setup",
            Card(Stack(
                Text("Steam Deck preset", 20),
                deck,
                Text("Nintendo positions: Deck B → Switch A, A → B, Y → X, X → Y. Left stick moves; right stick controls the camera. L4 opens the PC menu; R4 is + and R5 is − when Steam exposes the rear buttons to the game.", 14, "#C1B7D1"),
                Text("Steam Deck mode ignores Steam's duplicate keyboard and mouse gameplay input while a gamepad is connected.", 13, "#B9AECF"))),
            Card(Stack(
                Text("Button layout", 14),
                layout,
                Text("Stick dead zone (%)", 14),
                dead,
                swap,
                invertX,
                invertY,
                apply)));
    }

    /// <summary>
    /// Runs the game with --probe-settings and parses its report into key → (source, value). Any
    /// failure, a bad exit, a missing "settings: ok" marker or an empty result gives null.
    /// </summary>
    private async Task<Dictionary<string, (string Source, string Value)>?> ProbeSettings(string exe)
    {
        try
        {
            var info = new ProcessStartInfo(exe, "--probe-settings")
            {
                WorkingDirectory = state.Target,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var process = Process.Start(info);
            if (process == null)
                return null;
            // Both streams are read at the same time while waiting for exit, so a full pipe cannot
            // block the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(output, error, process.WaitForExitAsync());
            // A non-zero exit code, or output without "settings: ok", leaves the page showing the
            // values read from valteren.ini.
            if (process.ExitCode != 0 || !output.Result.Contains("settings: ok"))
                return null;
            // A key reported twice keeps the later value.
            var result = new Dictionary<string, (string, string)>();
            foreach (string line in output.Result.Split('\n'))
            {
                // Each line splits into at most five fields, so the value, field 5, keeps any
                // spaces. "TOTK_FPS_LIMIT profile a b 60" becomes key FPS_LIMIT with ("profile",
                // "60").
                var fields = line.TrimEnd('\r').Split(' ', 5);
                if (fields.Length == 5 && fields[0].StartsWith("TOTK_", StringComparison.Ordinal))
                    result[fields[0][5..]] = (fields[1], fields[4]);
            }
            // Returns null rather than an empty map, so callers only test for null.
            return result.Count > 0 ? result : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs the game with --probe-vkdevice and fills combo with the device names found on its error
    /// output. A saved name stays selectable even when the probe does not report it.
    /// </summary>
    private async Task DetectGpus(ComboBox combo, string selected)
    {
        string exe = Install.Game(state.Target);
        if (!File.Exists(exe))
        {
            combo.IsEnabled = false;
            return;
        }
        // Disabled while probing; the finally block enables it again for every outcome except a
        // missing game.
        combo.IsEnabled = false;
        try
        {
            var info = new ProcessStartInfo(exe, "--probe-vkdevice")
            {
                WorkingDirectory = state.Target,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var process = Process.Start(info);
            if (process == null)
                return;
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEndAsync();
            await Task.WhenAll(stderr, stdout, process.WaitForExitAsync());
            var names = new List<string> { "" }; // empty = automatic selection
            // Matches lines like "vk: gpu 0: <name> (type 2" and takes the name, trimmed. A
            // repeated name is listed once.
            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(stderr.Result, @"vk: gpu \d+: (.+?) \(type \d+"))
            {
                string name = m.Groups[1].Value.Trim();
                if (!names.Contains(name))
                    names.Add(name);
            }
            // A saved device the probe did not report is still offered, so opening the page does
            // not change the saved choice.
            if (selected.Length > 0 && !names.Contains(selected))
                names.Add(selected);
            combo.ItemsSource = names;
            combo.SelectedItem = names.Contains(selected) ? selected : "";
        }
        catch
        {
            // If the probe throws, the saved device is kept next to automatic; with nothing saved
            // the list stays as it was.
            if (selected.Length > 0)
            {
                combo.ItemsSource = new[] { "", selected };
                combo.SelectedItem = selected;
            }
        }
        finally
        {
            combo.IsEnabled = true;
        }
    }

    /// <summary>
    /// Renders the save transfer page. Export and import run in the background through Install, and
    /// import first asks for confirmation.
    /// </summary>
    private void Saves()
    {
        Page("Saves", "Take your progress with you",
            Card(Stack(
                Text("Import and export", 20),
                Text("Close the game before transferring saves. Import backs up the current save to save-backup.", 14, "#C1B7D1"),
                Action("Export save as ZIP", async () =>
                {
                    // The suggested file name carries the local date and time, so successive
                    // exports do not share a name.
                    var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Export save",
                        SuggestedFileName = $"ValteRen-save-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                        DefaultExtension = "zip"
                    });
                    if (file != null)
                    {
                        await Task.Run(() => Install.ExportSave(state.Target, file.Path.LocalPath));
                        Report("Save exported.");
                    }
                }),
                Action("Import save from ZIP", async () =>
                {
                    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Import save",
                        AllowMultiple = false,
                        FileTypeFilter = new[] { new FilePickerFileType("ZIP save") { Patterns = new[] { "*.zip" } }
                        }
                    });
                    // A cancelled picker returns no files, and nothing happens.
                    if (files.Count == 0)
                        return;
                    var yes = new Button { Content = "Import and back up current save" };
                    var no = new Button { Content = "Cancel" };
                    var dialog = new Window
                    {
                        Title = "Replace save?",
                        Width = 480,
                        Height = 210,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Content = Card(Stack(
                            Text("The selected save will load next time. Your current save is backed up first.", 15),
                            yes, no))
                    };
                    yes.Click += (_, _) => dialog.Close(true);
                    no.Click += (_, _) => dialog.Close(false);
                    // The dialog's default result is false, so closing it without a button cancels
                    // the import.
                    if (await dialog.ShowDialog<bool>(this))
                    {
                        await Task.Run(() => Install.ImportSave(state.Target, files[0].Path.LocalPath));
                        Report("Save imported and previous save backed up.");
                    }
                }),
                Action("Open save folder", () =>
                {
                    Install.Open(Install.Profile(state.Target));
                    return Task.CompletedTask;
                }))));
    }

    /// <summary>
    /// Renders the launcher update page. When started from the other launcher it shows only the
    /// version; otherwise it checks the latest release in the background.
    /// </summary>
    private void UpdatePage()
    {
        if (Program.FromRecompLauncher)
        {
            Page("Update", "Launcher updates",
                Card(Stack(
                    Text("Installed launcher: " + Program.DisplayVersion, 20),
                    Text("RecompLauncher keeps PokiNative up to date.", 16, "#C1B7D1"))));
            return;
        }
        var result = Text("Checking GitHub for a Linux release …", 16, "#C1B7D1");
        var actions = new StackPanel { Spacing = 12 };
        Page("Update", "Launcher updates",
            Card(Stack(
                Text("Installed launcher: " + Program.DisplayVersion, 20),
                result,
                actions)));

        // Each check resets the text and buttons, so a repeated check never stacks old buttons.
        async Task Check()
        {
            result.Text = "Checking GitHub for a Linux release …";
            actions.Children.Clear();
            try
            {
                // A null release means none was published; an equal or older version means this
                // launcher is current.
                var release = await Updates.Latest();
                if (release == null)
                    result.Text = "No Linux AppImage has been published on GitHub yet. This launcher can check and install future Linux releases here.";
                else if (release.Version <= Version.Parse(Program.Version))
                    result.Text = "You have the latest Linux launcher (" + Program.DisplayVersion + ").";
                else
                {
                    result.Text = "Linux launcher " + release.Version + " is available.";
                    // An update needs an installed game, because the download is installed into
                    // the target folder.
                    actions.Children.Add(Action("Download and install update", async () =>
                    {
                        if (!File.Exists(Install.Game(state.Target)))
                            throw new IOException("Set up the game or select its installation folder first.");
                        var iconBytes = EditionIcon();
                        progress.IsVisible = true;
                        progress.IsIndeterminate = false;
                        progress.Value = 0;
                        try
                        {
                            // Download progress is posted to the UI thread and shown as the
                            // progress bar's value.
                            string installed = await Updates.Download(release, state.Target, iconBytes,
                                percent => Dispatcher.UIThread.Post(() => progress.Value = percent));
                            result.Text = "Update installed. Close this launcher and open PokiNative Launcher again.";
                            actions.Children.Clear();
                            Report("Updated launcher: " + installed);
                        }
                        finally
                        {
                            progress.IsVisible = false;
                        }
                    }, true));
                    actions.Children.Add(Action("View release on GitHub", () =>
                    {
                        Install.Open(release.PageUrl);
                        return Task.CompletedTask;
                    }));
                }
            }
            catch (Exception ex)
            {
                result.Text = "Could not check for updates: " + ex.Message;
            }
            finally
            {
                // Added after every check, success or failure. A completed install later clears it
                // with the other actions.
                actions.Children.Add(Action("Check again", Check));
            }
        }

        // Started without awaiting, so the page shows "Checking" at once; errors are caught inside
        // Check.
        _ = Check();
    }

    /// <summary>
    /// Renders the shared log view, topped by a ready-to-play card once a build has finished.
    /// </summary>
    private void Logs()
    {
        SelectNavigation(6);
        // details may still sit in the Border of a previous Logs render, and it must be detached
        // before the new Card can host it.
        if (details.Parent is Border detailsHost)
            detailsHost.Child = null;
        if (buildComplete)
        {
            Page("Logs", "Installation complete",
                Card(Stack(
                    Text("✓  Ready to play", 24, "#8CE3B5"),
                    Text("The game and launcher are installed. Use Play in Home or the PokiNative Launcher shortcut.", 14, "#C1B7D1"),
                    Action("Play now", () => { StartGame(); return Task.CompletedTask; }, true))),
                Card(details));
            return;
        }
        Page("Logs", "Current activity", Card(details));
    }

    /// <summary>
    /// Handles every status message. Plain text and "LOG " lines (without the prefix) replace the
    /// status. "PERCENT n" sets the progress bar, "STEP " makes it indeterminate, and every message
    /// also goes to the log.
    /// </summary>
    private void Report(string message)
    {
        // PERCENT, DONE and TIMING messages are kept out of the status line and only logged.
        if (!message.StartsWith("PERCENT ") && !message.StartsWith("DONE ") && !message.StartsWith("TIMING "))
            status.Text = message.StartsWith("LOG ") ? message[4..] : message;
        AppendLog(message);
        // "PERCENT 42" sets the bar to 42, "PERCENT 150" clamps to 100, and a non-numeric value is
        // only logged.
        if (message.StartsWith("PERCENT ") && int.TryParse(message[8..], out int percent))
        {
            progress.IsIndeterminate = false;
            progress.Value = Math.Clamp(percent, 0, 100);
        }
        if (message.StartsWith("STEP "))
            progress.IsIndeterminate = true;
    }

    /// <summary>
    /// Appends one line and keeps the newest 600 lines. The whole text is rebuilt and the caret
    /// moved to the end, so the view follows new output.
    /// </summary>
    private void AppendLog(string message)
    {
        log.Add(message);
        // With 601 lines after the add, RemoveRange(0, 1) drops the oldest one.
        if (log.Count > 600)
            log.RemoveRange(0, log.Count - 600);
        details.Text = string.Join(Environment.NewLine, log);
        details.CaretIndex = details.Text.Length;
    }
}
