// Stand-in for the Android host (src/Mobile/Droid/MainActivity.cs) and for the device's screen and
// touch: it starts the app on the Platform stand-in, prints the shown page's texts when they
// change, and hands each command line to the views the way a renderer hands input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;
using Prirenix.Mobile;

namespace Prirenix.Host
{
    public class Program
    {
        public static Platform Platform;
        public static SecurityChecker Device;
        static readonly List<AlertArguments> alerts = new List<AlertArguments>();
        static readonly Dictionary<string, Action> taps = new Dictionary<string, Action>();
        static readonly Dictionary<string, Action> toggles = new Dictionary<string, Action>();
        static string shown;
        static List<Page> appeared = new List<Page>();
        static List<Page> rendered = new List<Page>();
        static Page root;

        static Program()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(alerts, Page.AlertSignalName, (page, alert) => alerts.Add(alert));
        }

        public static void Main(string[] args)
        {
            Start(secure: !args.Contains("--insecure"));
            Print(shown = Screen());
            var done = false;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim() == "")
                        continue;
                    var finished = new ManualResetEvent(false);
                    Platform.BeginInvokeOnMainThread(() => { Print(Execute(line)); finished.Set(); });
                    finished.WaitOne();
                    Settle();
                }
                done = true;
            }) { IsBackground = true }.Start();
            while (!done)
            {
                if (Platform.RunOne(100) && Platform.IsIdle && Screen() != shown)
                    Print(shown = Screen());
            }
        }

        /// <summary>What MainActivity does: the version, the security checker, then the app. An
        /// insecure device has neither a lock screen nor encryption.</summary>
        public static App Start(bool secure = true)
        {
            Platform = Platform.Init();
            alerts.Clear();
            appeared.Clear();
            rendered.Clear();
            App.Version = typeof(App).Assembly.GetName().Version.ToString();
            App.Security = Device = new SecurityChecker { ScreenLock = secure, Encryption = secure };
            var app = new App();
            Application.Current = app;
            return app;
        }

        /// <summary>Waits until the main thread has had nothing to do for a little while.</summary>
        static void Settle()
        {
            for (var idle = 0; idle < 5; idle++)
            {
                Thread.Sleep(50);
                if (!Platform.IsIdle)
                    idle = 0;
            }
        }

        static void Print(string text)
        {
            if (!string.IsNullOrEmpty(text))
                Console.WriteLine(text);
        }

        /// <summary>Runs one command on the main thread and says what went wrong, if anything.</summary>
        public static string Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            var split = rest.Split(new[] { ' ' }, 2);
            var (name, text) = (split[0], split.Length > 1 ? split[1] : "");
            Screen();
            switch (words[0])
            {
                case "show":
                    return shown = Screen();
                case "type":
                    // Sets the whole text at once, so TextChanged fires once with the full text,
                    // whereas typing on the device changes it one key at a time.
                    return Named<InputView>(name, view => view.Text = text);
                case "enter":
                    return Named<VisualElement>(name, view =>
                    {
                        (view as Entry)?.SendCompleted();
                        (view as SearchBar)?.OnSearchButtonPressed();
                    });
                case "pick":
                    var found = false;
                    return Named<Picker>(name, picker =>
                    {
                        var item = picker.ItemsSource.Cast<object>().FirstOrDefault(i => i.ToString() == text);
                        if (found = item != null)
                            picker.SelectedItem = item;
                    }) ?? (found ? null : "No item " + text);
                case "tap":
                    return Run(taps, rest);
                case "toggle":
                    return Run(toggles, rest);
                case "answer":
                    var alert = alerts.FirstOrDefault();
                    if (alert == null || (rest != alert.Accept && rest != alert.Cancel))
                        return "No alert shows " + rest;
                    alerts.Remove(alert);
                    alert.SetResult(rest == alert.Accept);
                    return null;
                case "camera":
                    var cameras = Views(Pages()).OfType<ZXingScannerView>().ToList();
                    return cameras.Any(camera => camera.Decoded(rest, ZXing.BarcodeFormat.QR_CODE)) ? null : "(the camera is not reading codes now)";
                case "menu":
                    var flyout = Flyout();
                    if (flyout == null)
                        return "No menu here";
                    flyout.IsPresented = true;
                    return null;
                case "back":
                    return Back();
                case "wait":
                    return Wait(rest);
                case "secure":
                    Device.ScreenLock = Device.Encryption = true;
                    Console.WriteLine("(the device now has a lock screen and encrypted storage)");
                    return null;
                default:
                    return "Commands: show, type NAME TEXT, enter NAME, tap TEXT, pick NAME ITEM, toggle TEXT, camera CODE, menu, back, answer BUTTON, wait TEXT, secure, quit";
            }
        }

        static string Run(Dictionary<string, Action> actions, string text)
        {
            Action action;
            if (!actions.TryGetValue(text, out action))
                return "Nothing to do shows " + text;
            action();
            return null;
        }

        static string Named<T>(string name, Action<T> action) where T : class
        {
            var view = Pages().Select(page => page.FindByName<T>(name)).FirstOrDefault(found => found != null);
            if (view == null)
                return "No " + typeof(T).Name + " named " + name;
            action(view);
            return null;
        }

        static string Back()
        {
            var flyout = Flyout();
            if (flyout != null && flyout.IsPresented)
            {
                flyout.IsPresented = false;
                return null;
            }
            var app = Application.Current;
            var modal = app.MainPage.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    app.MainPage.Navigation.PopModalAsync();
                return null;
            }
            return app.MainPage.SendBackButtonPressed() ? null : "Nothing to go back to";
        }

        /// <summary>Waits, handling the main thread's work, until a text shows (a minute at most, as
        /// a sync takes up to half of that).</summary>
        static string Wait(string text)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!Screen().Contains(text))
            {
                if (DateTime.UtcNow > until)
                    return "Still not shown after 60 s: " + text;
                Platform.RunOne(100);
            }
            return null;
        }

        static MasterDetailPage Flyout()
        {
            var page = Application.Current.MainPage;
            while (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            return page as MasterDetailPage;
        }

        /// <summary>
        /// The pages shown: the open menu first, then the page in front. Like a renderer, the
        /// host enables the platform for the pages (and their containers) on the screen only.
        /// </summary>
        static List<Page> Pages()
        {
            var pages = new List<Page>();
            var containers = new List<Page>();
            var app = Application.Current;
            // A new main page takes the whole screen, modal pages too, as the platform sets it.
            if (app?.MainPage != root)
            {
                root = app?.MainPage;
                while (root?.Navigation.ModalStack.Count > 0)
                    root.Navigation.PopModalAsync(false);
            }
            var roots = app?.MainPage == null ? new List<Page>() : new[] { app.MainPage }.Concat(app.MainPage.Navigation.ModalStack).ToList();
            foreach (var root in roots)
            {
                var page = root;
                while (page != null)
                {
                    containers.Add(page);
                    page.IsPlatformEnabled = true;
                    if (page is NavigationPage navigation)
                        page = navigation.CurrentPage;
                    else if (page is MasterDetailPage flyout)
                    {
                        if (flyout.IsPresented && root == roots.Last())
                            pages.Add(flyout.Master);
                        page = flyout.Detail;
                    }
                    else
                    {
                        if (root == roots.Last())
                            pages.Add(page);
                        page = null;
                    }
                }
            }
            containers.AddRange(pages);
            rendered.Except(containers).ToList().ForEach(gone => gone.IsPlatformEnabled = false);
            rendered = containers;
            return pages;
        }

        static IEnumerable<Element> Views(IEnumerable<Element> elements) =>
            elements.Where(e => !(e is VisualElement v) || v.IsVisible)
                .SelectMany(e => new[] { e }.Concat(Views(((IElementController)e).LogicalChildren)));

        /// <summary>The texts of the shown pages, noting for each what a tap or toggle does.</summary>
        public static string Screen()
        {
            taps.Clear();
            toggles.Clear();
            var lines = new List<string>();
            // A page that leaves the screen disappears and one that comes on it appears, as a
            // renderer tells them.
            var pages = Pages();
            // Appearing and Disappearing are sent only when Screen runs, which happens for each
            // command and when the main thread's queue empties after work. A renderer sends them
            // as it shows or hides the page.
            appeared.Except(pages).ToList().ForEach(page => page.SendDisappearing());
            pages.Except(appeared).ToList().ForEach(page => page.SendAppearing());
            appeared = pages;
            foreach (var page in pages)
            {
                lines.Add("== " + page.Title + " ==");
                foreach (var item in page.ToolbarItems.Where(i => !string.IsNullOrEmpty(i.Text)))
                    Add(lines, taps, "[" + item.Text + "]", item.Text, () => ((IMenuItemController)item).Activate());
                foreach (var view in Views(((IElementController)page).LogicalChildren))
                    Describe(page, view, lines);
            }
            foreach (var alert in alerts)
                lines.Add(string.Format("!! {0}: {1} {2}", alert.Title, alert.Message, string.Concat(new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => "[" + b + "]"))));
            return string.Join(Environment.NewLine, lines);
        }

        static void Add(List<string> lines, Dictionary<string, Action> actions, string line, string key, Action action)
        {
            lines.Add(line);
            if (key != null && Enabled(action.Target as Element) && !actions.ContainsKey(key))
                actions[key] = action;
        }

        static bool Enabled(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsEnabled)
                    return false;
            return true;
        }

        static void Describe(Page page, Element view, List<string> lines)
        {
            // The x:Name, read from the page's generated field, for the views that show it.
            string Name() => page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(f => f.GetValue(page) == view)?.Name;
            switch (view)
            {
                case Label label when !string.IsNullOrEmpty(label.Text):
                    lines.Add(label.Text);
                    break;
                case Entry entry:
                    lines.Add(string.Format("{{{0}: {1}}}", Name(), entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text ?? "(" + entry.Placeholder + ")"));
                    break;
                case SearchBar search:
                    lines.Add(string.Format("{{{0}: {1}}}", Name(), search.Text ?? "(" + search.Placeholder + ")"));
                    break;
                case Button button:
                    // Only Clicked is raised for a tap here; the Android renderer also sends
                    // Pressed and Released from the touch itself.
                    Add(lines, taps, "<" + button.Text + (button.IsEnabled ? ">" : " (off)>"), button.Text, () => ((IButtonController)button).SendClicked());
                    break;
                case Picker picker:
                    lines.Add(string.Format("{0} ({1}): {2} of {3}", picker.Title, Name(), picker.SelectedItem ?? "-", string.Join(" | ", picker.ItemsSource?.Cast<object>() ?? new object[0])));
                    break;
                case Switch toggle:
                    var beside = ((Layout<View>)toggle.Parent).Children.OfType<Label>().FirstOrDefault()?.Text ?? Name();
                    Add(lines, toggles, (toggle.IsToggled ? "[x] " : "[ ] ") + beside, beside, () => toggle.IsToggled = !toggle.IsToggled);
                    break;
                case ProgressBar progress:
                    lines.Add(string.Format("progress {0:0} %", progress.Progress * 100));
                    break;
                case ActivityIndicator activity when activity.IsRunning:
                    lines.Add("(busy)");
                    break;
                case Image image when image.Source is FileImageSource file:
                    var tap = image.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    Add(lines, taps, "(" + file.File + ")", tap == null ? null : file.File, () => tap.SendTapped(image));
                    break;
                case ZXingScannerView camera:
                    lines.Add(camera.IsScanning ? (camera.IsAnalyzing ? "(camera: reading codes)" : "(camera: on)") : "(camera: off)");
                    break;
                case TableView table:
                    var model = ((ITableViewController)table).Model;
                    for (var s = 0; s < table.Root.Count; s++)
                    {
                        lines.Add("-- " + table.Root[s].Title);
                        for (var r = 0; r < table.Root[s].Count; r++)
                        {
                            var (section, row) = (s, r);
                            Cell(page, table.Root[s][r], lines, () => model.RowSelected(section, row));
                        }
                    }
                    break;
                case ListView list:
                    if (list.Header is string header)
                        lines.Add(header);
                    var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (var g = 0; g < (list.IsGroupingEnabled ? items.Count : 1); g++)
                    {
                        var group = list.IsGroupingEnabled ? items.GetGroup(g) : items;
                        if (list.IsGroupingEnabled)
                            Cell(page, group.HeaderContent, lines, null);
                        for (var i = 0; i < group.Count; i++)
                        {
                            var (gi, ii, cell) = (g, i, group[i]);
                            Cell(page, cell, lines, () => { if (list.IsGroupingEnabled) list.NotifyRowTapped(gi, ii, cell); else list.NotifyRowTapped(ii, cell); });
                            foreach (var menuItem in cell.ContextActions)
                                Add(lines, taps, "  [" + menuItem.Text + "]", menuItem.Text + " " + (cell as TextCell)?.Text, () => ((IMenuItemController)menuItem).Activate());
                        }
                    }
                    break;
            }
        }

        static void Cell(Page page, Cell cell, List<string> lines, Action tapped)
        {
            switch (cell)
            {
                case TextCell text:
                    Add(lines, taps, "* " + text.Text + (text.Detail == null ? "" : ": " + text.Detail), text.Text, tapped);
                    break;
                case SwitchCell toggle:
                    Add(lines, toggles, (toggle.On ? "[x] " : "[ ] ") + toggle.Text, toggle.Text, () => toggle.On = !toggle.On);
                    break;
                case ViewCell view:
                    var before = lines.Count;
                    foreach (var element in Views(new[] { view.View }))
                        Describe(page, element, lines);
                    if (tapped != null && lines.Count > before && !taps.ContainsKey(lines[before]))
                        taps[lines[before]] = tapped;
                    break;
            }
        }
    }
}
