// Stand-in for the phone (002's MainActivity, the Android renderers and CustomMapRenderer): runs the app in a console.
// It sets Xamarin.Forms up, registers its own INotificationManager and IGlobalTouch, creates new App(), runs the one
// UI queue on the main thread, shows the current page as text and takes one command a line from stdin (`help` lists
// them; a script can pipe the same; the end of input quits).
// Errors: a command the host can't carry out (no such element, a bad number) is reported and the host goes on.
// An exception that escapes the app's own code run from the UI queue (an event handler, an async void continuation,
// a timer, BeginInvokeOnMainThread) is printed and then rethrown on a new thread: the AppDomain.UnhandledException
// handlers run (App writes rcm_crash.txt) and the process ends, as the app dies on a phone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenroMex;
using FenroMex.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;

namespace PhoneHost;

public static class Program
{
    static void Main() => Phone.Run(Console.In, Console.Out);
}

class HostError : Exception
{
    public HostError(string message) : base(message) { }
}

public class Phone : SynchronizationContext, IPlatformServices, ISystemResourcesProvider, INotificationManager, IGlobalTouch
{
    const string Help = @"commands:
  page | flyout | flyout N|text | go <route?query> | back | wait <seconds> | quit
  tap <name|text> (button, image button, gesture, toolbar or menu item) | outside (beside a popup) | tab N|title
  type <name> <text> | complete <name> | pick <name> <index|text> | check <name> [on|off] | slide <name> <value>
  row <list> <index> | rowtap <list> <index> <name|text> | refresh <name>
  answer <button text | prompt text> | cancel    (the open dialog)
  touch <x> <y> [seconds] (pixels) | notify tap N
  map [name] | longpress <lat> <lon> | polytap N | overlaytap N | pintap N|label | maptap <lat> <lon> | drag | zoom <factor> (pinch)";
    const double W = 400, H = 800, StatusBar = 24, NavBar = 56;
    static double Density => Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;

    readonly BlockingCollection<Action> queue_ = new();
    readonly SemaphoreSlim done_ = new(0);
    readonly TextWriter out_;
    readonly List<object> dialogs_ = new();
    readonly ConditionalWeakTable<ItemsView, List<View>> rows_ = new();
    readonly ConditionalWeakTable<CustomMap, HostMap> maps_ = new();
    readonly List<EventHandler> touch_ = new();
    readonly List<(string title, string command, DateTime until)> notes_ = new();
    Thread ui_, reader_;
    bool quit_, print_, dialog_;
    string shown_;
    Page main_;

    Phone(TextWriter output)
    {
        out_ = output;
    }

    public static void Run(TextReader input, TextWriter output)
    {
        var old = Current;
        var phone = new Phone(output);
        phone.Start();
        phone.reader_ = new Thread(() => phone.Read(input)) { IsBackground = true };
        phone.Loop();
        SetSynchronizationContext(old);
    }

    void Start()
    {
        ui_ = Thread.CurrentThread;
        SetSynchronizationContext(this);
        Device.PlatformServices = this;
        Device.Info = new Screen();
        Device.SetIdiom(TargetIdiom.Phone);
        Device.SetFlags(new string[0]);
        Device.SetFlowDirection(FlowDirection.LeftToRight);
        DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
        Registrar.ExtraAssemblies = new[] { typeof(App).Assembly };
        Registrar.RegisterAll(new Type[0]);
        DependencyService.RegisterSingleton<INotificationManager>(this);
        DependencyService.RegisterSingleton<IGlobalTouch>(this);
        MessagingCenter.Subscribe<Page, AlertArguments>(this, "Xamarin.SendAlert", (p, a) => Open(a));
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, "Xamarin.ShowActionSheet", (p, a) => Open(a));
        MessagingCenter.Subscribe<Page, PromptArguments>(this, "Xamarin.SendPrompt", (p, a) => Open(a));
        // A phone always has the personal folder (MyDocuments, where the app keeps rcm_crash.txt).
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
        var app = new App();
        app.DescendantAdded += (s, e) => Enable(e.Element);
        app.SendStart();
    }

    void Loop()
    {
        while (!quit_)
        {
            if (!queue_.TryTake(out Action item))
            {
                Execute(Idle);
                if (quit_)
                    break;
                item = queue_.Take();
            }
            Execute(item);
        }
    }

    void Execute(Action item)
    {
        try
        {
            item();
        }
        catch (Exception e)
        {
            Write("app crashed: " + e);
            var thread = new Thread(() => ExceptionDispatchInfo.Capture(e).Throw());
            thread.Start();
            thread.Join();
        }
    }

    // Reads on its own thread; each command is posted to the UI queue and waited for.
    void Read(TextReader input)
    {
        bool echo = input != Console.In || Console.IsInputRedirected;
        while (true)
        {
            string line = (input.ReadLine() ?? "quit").Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            if (echo)
                Write("> " + line);
            string[] w = line.Split(' ');
            if (w[0] == "wait")
                Thread.Sleep((int)(1000 * (w.Length > 1 && double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? s : 1)));
            Post(() => Command(line));
            done_.Wait();
            if (w[0] == "quit")
                return;
        }
    }

    void Post(Action action) => queue_.Add(action);
    public override void Post(SendOrPostCallback d, object state) => queue_.Add(() => d(state));
    public override SynchronizationContext CreateCopy() => this;

    void Write(string text)
    {
        lock (out_)
        {
            out_.WriteLine(text);
            out_.Flush();
        }
    }

    // What the renderers do once the queue is idle: platform-enable, create Shell content, lay out, attach maps.
    void Idle()
    {
        var app = Application.Current;
        if (app.MainPage != main_)
        {
            main_?.SendDisappearing();
            main_ = app.MainPage;
            main_?.SendAppearing();
        }
        if (main_ is Shell shell && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        Enable(app);
        foreach (var p in PopupNavigation.Instance.PopupStack)
            Enable(p);
        var page = Shown();
        if (page != null)
        {
            var visible = Visible(page).ToList();
            foreach (var list in visible.OfType<ItemsView>())
                SyncRows(list);
            page.Layout(new Rectangle(0, 0, W, H - Top(page)));
            page.ForceLayout();
            foreach (var list in visible.OfType<ItemsView>())
            {
                double y = 0;
                foreach (var row in Rows(list))
                {
                    double h = row.Measure(list.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                    row.Layout(new Rectangle(0, y, list.Width, h));
                    y += h;
                }
            }
            foreach (var map in visible.OfType<CustomMap>())
                if (!maps_.TryGetValue(map, out _))
                    maps_.Add(map, new HostMap(map));
        }
        if (queue_.Count > 0)
            return;
        reader_?.Start();
        reader_ = null;
        if (print_ || dialog_)
            Show(false);
        if (print_)
            done_.Release();
        print_ = dialog_ = false;
    }

    static void Enable(Element element)
    {
        if (element is VisualElement v && !v.IsPlatformEnabled)
            v.IsPlatformEnabled = true;
        foreach (var child in ((IElementController)element).LogicalChildren)
            Enable(child);
    }

    static double Top(Page page) => StatusBar + (page is PopupPage || !Shell.GetNavBarIsVisible(page) ? 0 : NavBar);

    // The page on the screen: the top popup, else the Shell's current page.
    Page Shown()
    {
        var popups = PopupNavigation.Instance.PopupStack;
        return popups.Count > 0 ? popups[popups.Count - 1] : main_ is Shell shell ? shell.CurrentPage : main_;
    }

    // The page whose elements commands act on: for a tabbed page its current tab.
    Page Scope()
    {
        var page = Shown() ?? throw new HostError("no page is shown yet");
        return page is TabbedPage t ? t.CurrentPage : page;
    }

    IEnumerable<Element> Kids(Element e) => e is ItemsView list ? Rows(list) : e is TabbedPage t ? new[] { t.CurrentPage } : ((IElementController)e).LogicalChildren;

    IEnumerable<Element> Visible(Element e)
    {
        if (e is VisualElement v && !v.IsVisible)
            yield break;
        yield return e;
        foreach (var child in Kids(e).ToList())
            foreach (var d in Visible(child))
                yield return d;
    }

    List<View> Rows(ItemsView list) => rows_.GetOrCreateValue(list);

    // A native list lays out its rows; here one row per item is built from the template, kept and stacked.
    void SyncRows(ItemsView list)
    {
        var old = Rows(list);
        var unused = old.ToList();
        var rows = new List<View>();
        foreach (var item in list.ItemsSource?.Cast<object>() ?? new object[0])
        {
            var row = unused.FirstOrDefault(r => Equals(r.BindingContext, item));
            if (row != null)
                unused.Remove(row);
            else
            {
                row = list.ItemTemplate?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                row.BindingContext = item;
                list.AddLogicalChild(row);
            }
            rows.Add(row);
        }
        foreach (var row in unused)
            list.RemoveLogicalChild(row);
        if (rows.SequenceEqual(old))
            return;
        old.Clear();
        old.AddRange(rows);
        ((IVisualElementController)list).InvalidateMeasure(InvalidationTrigger.MeasureChanged);
    }

    // Runs a command on the UI queue; the next idle pass prints what changed and lets the reader go on.
    void Command(string line)
    {
        print_ = true;
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] w = rest.Length == 0 ? new string[0] : rest.Split(' ');
        string tail = w.Length > 0 ? rest.Substring(w[0].Length).Trim() : "";
        try
        {
            if (dialogs_.Count > 0 && "tap type complete pick check slide row rowtap refresh touch outside tab longpress polytap overlaytap pintap maptap drag zoom flyout".Split(' ').Contains(cmd) && !(cmd == "flyout" && rest.Length == 0))
                throw new HostError("a dialog is open: answer or cancel it");
            switch (cmd)
            {
                case "page": shown_ = null; break;
                case "help": Write(Help); break;
                case "quit": quit_ = true; break;
                case "wait": break;
                case "flyout": Flyout(rest); break;
                case "go": Go(rest); break;
                case "back": Back(); break;
                case "tap": Tap(Scope(), rest, true); break;
                case "outside": (Shown() as PopupPage ?? throw new HostError("no popup is open")).SendBackgroundClick(); break;
                case "tab": Tab(rest); break;
                case "type": Type(Find<InputView>(Arg(w, 0)), tail); break;
                case "complete": Complete(Find<Element>(Arg(w, 0))); break;
                case "pick": Pick(Find<Picker>(Arg(w, 0)), tail); break;
                case "check":
                    var box = Enabled(Find<CheckBox>(Arg(w, 0)));
                    box.IsChecked = w.Length == 1 ? !box.IsChecked : w[1] == "on" ? true : w[1] == "off" ? false : throw new HostError("check takes on or off");
                    break;
                case "slide": Enabled(Find<Slider>(Arg(w, 0))).Value = Num(Arg(w, 1)); break;
                case "row": TapRow(Row(Arg(w, 0), Arg(w, 1))); break;
                case "rowtap": Tap(Row(Arg(w, 0), Arg(w, 1)), string.Join(" ", w.Skip(2)), false); break;
                case "refresh": Refresh(Find<Element>(rest)); break;
                case "answer": Answer(rest, false); break;
                case "cancel": Answer(null, false); break;
                case "touch": Touch(new Point(Num(Arg(w, 0)), Num(Arg(w, 1))), w.Length > 2 ? Num(w[2]) : 0.1); break;
                case "notify": Notify(w); break;
                case "map": Write(Map(rest).Describe()); break;
                case "longpress": Map().Map.CallOnLongTap(new Position(Num(Arg(w, 0)), Num(Arg(w, 1)))); break;
                case "maptap": Map().Map.SendMapClicked(new Position(Num(Arg(w, 0)), Num(Arg(w, 1)))); break;
                case "drag": Map().Map.CallOnDrag(1); break;
                case "zoom": Zoom(Num(Arg(w, 0))); break;
                case "polytap": PolyTap(Arg(w, 0)); break;
                case "overlaytap": OverlayTap(Arg(w, 0)); break;
                case "pintap": PinTap(rest); break;
                default: throw new HostError("unknown command " + cmd + "; help lists them");
            }
        }
        catch (HostError e)
        {
            Write(e.Message);
        }
    }

    static string Arg(string[] w, int i) => i < w.Length ? w[i] : throw new HostError("an argument is missing; help lists the commands");

    static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : throw new HostError("not a number: " + s);

    static int Index(string s, int count) => int.TryParse(s, out int i) && i >= 0 && i < count ? i : throw new HostError($"no index {s} (there are {count})");

    static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    static T Enabled<T>(T v) where T : VisualElement => v.IsEnabled ? v : throw new HostError("it is disabled");

    // Names are the page's fields (x:Name, or controls built in code), else StyleId (x:Name in templates).
    static Dictionary<Element, string> Names(Element root)
    {
        var names = new Dictionary<Element, string>();
        for (var t = root.GetType(); t.Assembly != typeof(Page).Assembly; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(root) is Element e && !names.ContainsKey(e))
                    names[e] = f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name;
        return names;
    }

    static string Name(Element e, Dictionary<Element, string> names) => names.TryGetValue(e, out string n) ? n : e.StyleId;

    static string Text(Element e) => e is Label l ? (l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text) : e is Button b ? b.Text : e is Image i ? Icon(i.Source) : e is ImageButton ib ? Icon(ib.Source) : (e as InputView)?.Text;

    // Finds a visible element by its name, else by its text, else an unnamed one by its kind (e.g. searchbar).
    T Find<T>(string key, Element root = null) where T : Element
    {
        var names = Names(Scope());
        var all = Visible(root ?? Scope()).ToList();
        var found = all.FirstOrDefault(e => Name(e, names) == key) ?? all.FirstOrDefault(e => Same(Text(e), key)) ?? all.FirstOrDefault(e => Name(e, names) == null && Same(e.GetType().Name, key)) ?? throw new HostError("nothing named or showing '" + key + "' here");
        return found as T ?? throw new HostError($"'{key}' is a {found.GetType().Name}");
    }

    static TapGestureRecognizer[] Taps(Element e) => e is View v ? v.GestureRecognizers.OfType<TapGestureRecognizer>().ToArray() : new TapGestureRecognizer[0];

    static string Icon(ImageSource source) => source is StreamImageSource s ? Bitmap(s) : (source as FileImageSource)?.File;

    // A drawn image (a BMP from a stream), as its size and how many of its pixels are not transparent.
    static string Bitmap(StreamImageSource source)
    {
        using var stream = new MemoryStream();
        // On a worker: the image's own awaits must not wait for this (UI) thread.
        Task.Run(() => source.Stream(CancellationToken.None)).Result.CopyTo(stream);
        byte[] bmp = stream.ToArray();
        if (bmp.Length < 54 || bmp[0] != 'B' || bmp[1] != 'M')
            return "image";
        int drawn = 0;
        for (int i = BitConverter.ToInt32(bmp, 10) + 3; i < bmp.Length; i += 4)
            drawn += bmp[i] != 0 ? 1 : 0;
        return $"{BitConverter.ToInt32(bmp, 18)}x{BitConverter.ToInt32(bmp, 22)} bitmap, {drawn} px drawn";
    }

    // A button is pressed, released and clicked; anything else sends the tap gestures of itself or its nearest ancestor.
    void Tap(Element root, string key, bool toolbar)
    {
        var item = toolbar ? Scope().ToolbarItems.Concat(Shown().ToolbarItems).FirstOrDefault(t => Same(t.Text, key) || Same(Icon(t.IconImageSource), key)) : null;
        if (item != null)
        {
            if (!item.IsEnabled)
                throw new HostError("it is disabled");
            ((IMenuItemController)item).Activate();
            return;
        }
        var e = Find<Element>(key, root);
        if (e is VisualElement v)
            Enabled(v);
        if (e is IButtonController button)
        {
            button.SendPressed();
            button.SendReleased();
            button.SendClicked();
            return;
        }
        for (var t = e; t != null && t != root.Parent; t = t.Parent)
            if (Taps(t).Length > 0)
            {
                foreach (var g in Taps(t))
                    g.SendTapped((View)t);
                return;
            }
        throw new HostError("'" + key + "' has nothing to tap");
    }

    void Flyout(string key)
    {
        var shell = main_ as Shell ?? throw new HostError("no flyout");
        var items = ((IShellController)shell).GenerateFlyoutGrouping().SelectMany(g => g).ToList();
        string Title(Element e) => e is BaseShellItem b ? (string.IsNullOrEmpty(b.Title) ? "(" + b.Route + ")" : b.Title) : (e as MenuItem)?.Text;
        if (key.Length == 0)
            Write((shell.FlyoutBehavior == FlyoutBehavior.Disabled ? "flyout (disabled on this page):" : "flyout:") + string.Concat(items.Select((e, i) => $"\n  [{i}] {Title(e)}")));
        else if (shell.FlyoutBehavior == FlyoutBehavior.Disabled)
            throw new HostError("the flyout is disabled on this page");
        else
            ((IShellController)shell).OnFlyoutItemSelected(int.TryParse(key, out _) ? items[Index(key, items.Count)] : items.FirstOrDefault(e => Same(Title(e), key)) ?? throw new HostError("no flyout item " + key));
    }

    void Go(string route)
    {
        var shell = main_ as Shell ?? throw new HostError("no Shell");
        shell.GoToAsync(route).ContinueWith(t => Write("go failed: " + t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
    }

    // Back dismisses a dialog, else goes to the top popup (Rg removes it unless it handles back), else to MainPage.
    void Back()
    {
        var popup = Shown() as PopupPage;
        if (dialogs_.Count > 0)
            Answer(null, true);
        else if (popup != null)
        {
            if (!popup.SendBackButtonPressed())
                PopupNavigation.Instance.RemovePageAsync(popup);
        }
        else if (!main_.SendBackButtonPressed())
            Write("back is not handled here: on a phone the app would go to the background");
    }

    void Tab(string key)
    {
        var tabs = Shown() as TabbedPage ?? throw new HostError("no tabs here");
        var pages = tabs.Children.ToList();
        var page = int.TryParse(key, out _) ? pages[Index(key, pages.Count)] : pages.FirstOrDefault(p => Same(p.Title, key)) ?? throw new HostError("no tab " + key);
        var old = tabs.CurrentPage;
        tabs.CurrentPage = page;
        if (old != page)
        {
            old?.SendDisappearing();
            page.SendAppearing();
        }
    }

    static void Type(InputView input, string text) => Enabled(input).Text = text.Length > input.MaxLength ? text.Substring(0, input.MaxLength) : text;

    static void Complete(Element e)
    {
        if (e is Entry entry)
            ((IEntryController)entry).SendCompleted();
        else if (e is SearchBar bar)
            ((ISearchBarController)bar).OnSearchButtonPressed();
        else
            throw new HostError("only an entry or a search bar completes");
    }

    static void Pick(Picker picker, string key)
    {
        int i = Enabled(picker).Items.IndexOf(picker.Items.FirstOrDefault(s => Same(s, key)));
        picker.SelectedIndex = i >= 0 ? i : Index(key, picker.Items.Count);
    }

    static bool IsList(Element e) => e is ItemsView || e is Layout<View> layout && BindableLayout.GetItemsSource(layout) != null;

    // A list is a CollectionView, or a layout with BindableLayout items whose children are its rows.
    IList<View> ListRows(Element list) => list is ItemsView items ? Rows(items) : IsList(list) ? ((Layout<View>)list).Children : null;

    View Row(string name, string index)
    {
        var rows = ListRows(Find<Element>(name)) ?? throw new HostError("'" + name + "' is not a list");
        return rows[Index(index, rows.Count)];
    }

    // A row tap goes to the row's tap gesture (not a button's), else selects the item.
    void TapRow(View row)
    {
        var tapped = Visible(row).FirstOrDefault(e => Taps(e).Length > 0 && !(e is Button));
        if (tapped != null)
            foreach (var g in Taps(tapped))
                g.SendTapped((View)tapped);
        else if (row.Parent is SelectableItemsView list && list.SelectionMode != SelectionMode.None)
            list.SelectedItem = row.BindingContext;
        else
            throw new HostError("the row has nothing to tap" + (row.Parent is ItemsView ? "" : " (touch x y reaches it by its pixels)"));
    }

    static void Refresh(Element e)
    {
        while (e != null && !(e is RefreshView))
            e = e.Parent;
        Enabled(e as RefreshView ?? throw new HostError("it can't be pulled to refresh")).IsRefreshing = true;
    }

    void Open(object dialog)
    {
        lock (dialogs_)
            dialogs_.Add(dialog);
        Post(() => dialog_ = true);
    }

    // answer: a button's text (a prompt takes the text typed); cancel: the Cancel button; back dismisses.
    void Answer(string text, bool dismiss)
    {
        object dialog;
        lock (dialogs_)
            dialog = dialogs_.LastOrDefault() ?? throw new HostError("no dialog is open");
        if (dialog is AlertArguments a)
        {
            if (!string.IsNullOrEmpty(text) && !Same(text, a.Accept) && !Same(text, a.Cancel))
                throw new HostError("the buttons are " + a.Accept + " " + a.Cancel);
            a.SetResult(text != null && a.Accept != null && (text.Length == 0 || Same(text, a.Accept)));
        }
        else if (dialog is ActionSheetArguments s)
        {
            var buttons = (s.Buttons ?? new string[0]).Concat(new[] { s.Destruction, s.Cancel }).Where(b => b != null);
            s.SetResult(text == null ? (dismiss ? null : s.Cancel) : buttons.FirstOrDefault(b => Same(b, text)) ?? throw new HostError("the buttons are " + string.Join(", ", buttons)));
        }
        else if (dialog is PromptArguments p)
            p.SetResult(text == null ? null : p.MaxLength >= 0 && text.Length > p.MaxLength ? text.Substring(0, p.MaxLength) : text);
        lock (dialogs_)
            dialogs_.Remove(dialog);
    }

    HostMap Map(string name = "")
    {
        var map = name.Length > 0 ? Find<CustomMap>(name) : Visible(Scope()).OfType<CustomMap>().FirstOrDefault();
        return map != null && maps_.TryGetValue(map, out HostMap host) ? host : throw new HostError("no map is shown");
    }

    // Only polygons made clickable and shown clickable overlays take taps, as on the native map.
    void PolyTap(string index)
    {
        var polygons = Map().Map.MapElements.OfType<Polygon>().ToList();
        var polygon = polygons[Index(index, polygons.Count)];
        if (!(polygon is AdvancedPolygon a && a.IsClickable))
            throw new HostError("that polygon is not clickable");
        Map().Map.CallOnPolyClick((string)polygon.MapElementId);
    }

    // A pinch: the span shrinks by the factor round its centre; like a drag, the camera move is the user's gesture.
    void Zoom(double factor)
    {
        var map = Map().Map;
        var r = map.VisibleRegion;
        map.MoveToRegion(new MapSpan(r.Center, r.LatitudeDegrees / factor, r.LongitudeDegrees / factor));
        map.CallOnDrag(1);
    }

    void OverlayTap(string index)
    {
        var overlay = Map().Overlays[Index(index, Map().Overlays.Count)];
        if (!overlay.Clickable || !overlay.Visible)
            throw new HostError("that overlay is not clickable");
        Map().Map.CallOnOverlayClick(overlay);
    }

    void PinTap(string key)
    {
        var pins = Map().Map.Pins.ToList();
        (pins.FirstOrDefault(p => Same(p.Label, key)) ?? pins[Index(key, pins.Count)]).SendMarkerClick();
    }

    // Prints the page, or only its changed lines while the same page is shown.
    void Show(bool all)
    {
        string text = Describe();
        var lines = text.Split('\n');
        var before = shown_?.Split('\n') ?? new string[0];
        if (all || before.Length == 0 || before[0] != lines[0])
            Write(text);
        else if (text != shown_)
            Write(string.Join("\n", lines.Except(before).Concat(before.Except(lines).Select(l => "  - " + l.Trim()))));
        shown_ = text;
    }

    string Describe()
    {
        var page = Shown();
        if (page == null)
            return "(no page yet)";
        var scope = Scope();
        var sb = new StringBuilder("== " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\""));
        sb.AppendLine((page is PopupPage ? " (popup)" : main_ is Shell shell ? " at " + shell.CurrentState?.Location : "") + " ==");
        if (page is TabbedPage tabs)
            sb.AppendLine("  tabs: " + string.Join(" | ", tabs.Children.Select(p => (p == tabs.CurrentPage ? "*" : "") + p.Title)));
        var tools = page.ToolbarItems.Concat(scope.ToolbarItems).Distinct().ToList();
        if (tools.Count > 0)
            sb.AppendLine("  toolbar: " + string.Join(" ", tools.Select(t => "[" + (t.Text ?? Icon(t.IconImageSource)) + (t.Order == ToolbarItemOrder.Secondary ? " (menu)" : "") + (t.IsEnabled ? "" : " (disabled)") + "]")));
        Print(scope, 1, sb, Names(scope));
        lock (dialogs_)
            foreach (var d in dialogs_)
                sb.AppendLine(d is AlertArguments a ? $"  dialog alert \"{a.Title}\": \"{a.Message}\"" + (a.Accept != null ? $" [{a.Accept}]" : "") + $" [{a.Cancel}]"
                    : d is ActionSheetArguments s ? $"  dialog sheet \"{s.Title}\": " + string.Join(" ", (s.Buttons ?? new string[0]).Select(b => "[" + b + "]")) + (s.Destruction != null ? $" destruction [{s.Destruction}]" : "") + (s.Cancel != null ? $" cancel [{s.Cancel}]" : "")
                    : d is PromptArguments p ? $"  dialog prompt \"{p.Title}\": \"{p.Message}\" initial \"{p.InitialValue}\" [{p.Accept}] [{p.Cancel}]" : "");
        return sb.ToString().TrimEnd();
    }

    void Print(Element e, int depth, StringBuilder sb, Dictionary<Element, string> names)
    {
        if (e is VisualElement v && !v.IsVisible)
            return;
        string line = Line(e, names, false);
        if (line != null)
            sb.Append(' ', 2 * depth++).AppendLine(line);
        var rows = ListRows(e);
        for (int i = 0; i < (rows?.Count ?? 0); i++)
            sb.Append(' ', 2 * depth).AppendLine($"[{i}] " + string.Join(" | ", Visible(rows[i]).Select(r => Line(r, names, true)).Where(s => s != null)) + (e is ItemsView ? "" : " " + Pixels(rows[i])));
        if (rows == null && !(e is Map))
            foreach (var child in Kids(e).ToList())
                Print(child, depth, sb, names);
    }

    // A row's rectangle on the screen in pixels, for touch.
    static string Pixels(View row)
    {
        var r = row.Bounds;
        Element e = row.Parent;
        for (; e is VisualElement v && !(e is Page); e = e.Parent)
            r = r.Offset(v.X, v.Y);
        double d = Density, top = e is Page p ? Top(p) : 0;
        return $"@{r.X * d:0},{(r.Y + top) * d:0} {r.Width * d:0}x{r.Height * d:0}px";
    }

    // One element as a line (kind, name, value, flags); in a row only its value. Containers show when named or tappable.
    string Line(Element e, Dictionary<Element, string> names, bool inRow)
    {
        string name = Name(e, names);
        bool tap = Taps(e).Length > 0;
        if (e is Page || e is ActivityIndicator a && !a.IsRunning || e is Image im && name == null && !tap && !(im.Source is StreamImageSource))
            return null;
        string Q(string s) => "\"" + s?.Replace("\n", "\\n") + "\"";
        string value = e switch
        {
            Label l => Q(Text(l)),
            Button b => inRow ? "[" + b.Text + "]" : Q(b.Text),
            Image or ImageButton => "(" + Text(e) + ")",
            Entry en => Q(en.Text) + (string.IsNullOrEmpty(en.Text) ? " placeholder " + Q(en.Placeholder) : ""),
            InputView iv => Q(iv.Text),
            Picker p => Q(p.Title) + " = " + (p.SelectedIndex >= 0 ? $"[{p.SelectedIndex}] {p.Items[p.SelectedIndex]}" : "none") + " of " + string.Join(", ", p.Items),
            CheckBox c => c.IsChecked ? "on" : "off",
            Slider sl => $"{sl.Value:0.##} ({sl.Minimum:0.##}..{sl.Maximum:0.##})",
            ActivityIndicator _ => "busy",
            CustomMap m => $"{m.Pins.Count} pins, {m.MapElements.Count} elements (map lists them)",
            RefreshView r => r.IsRefreshing ? "refreshing" : null,
            _ => IsList(e) ? ListRows(e).Count + " rows" : null,
        };
        if (value == null && (inRow || name == null) && !tap)
            return null;
        string flags = (e is VisualElement ve && !ve.IsEnabled ? " (disabled)" : "") + (tap ? " [tap]" : "");
        if (inRow)
            return (value ?? name ?? e.GetType().Name) + flags;
        return (IsList(e) ? "list" : e.GetType().Name.ToLowerInvariant()) + (name != null ? " " + name : "") + (value != null ? ": " + value : "") + flags;
    }

    // IPlatformServices
    public bool IsInvokeRequired => Thread.CurrentThread != ui_;
    public string RuntimePlatform => Device.Android;
    /// <summary>
    /// Always Light here, whereas a device reports the system's light or dark setting.
    /// </summary>
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public void BeginInvokeOnMainThread(Action action) => Post(action);
    public Ticker CreateTicker() => new HostTicker(this);
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    public string GetHash(string input) => GetMD5Hash(input);
    public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    public Color GetNamedColor(string name) => Color.Default;
    /// <summary>
    /// Throws here, so an image from an address never loads; on a device the platform downloads the
    /// stream.
    /// </summary>
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("no images from an address here");
    /// <summary>
    /// No isolated storage here, unlike the platform, which returns the app's store.
    /// </summary>
    public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage here");
    /// <summary>
    /// Only prints the address; on Android the platform starts an activity to open it.
    /// </summary>
    public void OpenUriAction(Uri uri) => Write("open " + uri);
    /// <summary>
    /// Only ends the host's command loop.
    /// </summary>
    public void QuitApplication() => quit_ = true;
    /// <summary>
    /// One fixed size for each NamedSize value, ignoring targetElementType and useOldSizes, whereas
    /// Android's platform services vary the size with them.
    /// </summary>
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => new double[] { 14, 10, 14, 17, 22, 14, 14, 24, 16, 12 }[(int)size];

    public void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        Timer timer = null;
        timer = new Timer(_ => Post(() =>
        {
            if (callback())
                timer.Change(interval, Timeout.InfiniteTimeSpan);
        }));
        timer.Change(interval, Timeout.InfiniteTimeSpan);
    }

    // A rough size: 8 px a character, 20 a line; buttons and entries add a frame; a list is as tall as its rows.
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
    {
        double w = double.IsInfinity(widthConstraint) ? W : widthConstraint;
        if (view is ItemsView list)
            return new SizeRequest(new Size(w, Rows(list).Sum(r => r.Measure(w, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height)));
        if (view is Slider || view is Map)
            return new SizeRequest(new Size(w, view is Map ? 300 : 40));
        if (view is Image || view is ImageButton)
            return new SizeRequest(new Size(40, 40));
        string text = view is Picker p ? p.SelectedItem?.ToString() ?? p.Title : view is Entry e && string.IsNullOrEmpty(e.Text) ? e.Placeholder : Text(view);
        if (text == null)
            return new SizeRequest(new Size(40, 40));
        var lines = text.Split('\n');
        double frame = view is Button || view is InputView || view is Picker ? 30 : 0;
        return new SizeRequest(new Size(Math.Min(w, Math.Max(8, lines.Max(l => l.Length) * 8)) + frame, 20 * lines.Sum(l => Math.Max(1, Math.Ceiling(l.Length * 8 / w))) + frame));
    }

    public IResourceDictionary GetSystemResources()
    {
        var resources = new ResourceDictionary();
        foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey, Device.Styles.CaptionStyleKey, Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey })
            resources[key] = new Style(typeof(Label));
        return resources;
    }

    // INotificationManager: a notification is printed; `notify tap N` is the user tapping it while it is shown.
    public event EventHandler<NotificationReceivedEventArgs> NotificationReceived;
    public event EventHandler<NotificationSentEventArgs> NotificationSent;

    /// <summary>
    /// Does nothing here; AndroidNotificationManager.Initialize gets the system manager and creates
    /// its channel.
    /// </summary>
    public void Initialize()
    {
    }

    public void SendNotification(string title, string message, double timeout_sec, string command, int color_argb)
    {
        var args = new NotificationSentEventArgs { Title = title, Message = message, Command = command };
        NotificationSent?.Invoke(this, args);
        if (args.Cancel)
            return;
        // Nothing reaches a system tray: the notification is printed and kept in notes_. Its
        // timeout only decides when `notify tap` stops accepting it, and its colour is only
        // printed. Unlike on Android, no tap happens unless a `notify tap` command asks for it.
        lock (notes_)
            notes_.Add((title, command, timeout_sec > 0 ? DateTime.Now.AddSeconds(timeout_sec) : DateTime.MaxValue));
        Write($"notification {notes_.Count - 1}: {title}: {message}" + (string.IsNullOrEmpty(command) ? "" : " (" + command + ")") + (color_argb != 0 ? $" #{color_argb:X8}" : ""));
    }

    // The platform calls this when the user taps a notification; the second value carries its command.
    public void ReceiveNotification(string title, string message) => NotificationReceived?.Invoke(this, new NotificationReceivedEventArgs { Title = title, Command = message });

    void Notify(string[] w)
    {
        (string title, string command, DateTime until) note;
        lock (notes_)
        {
            if (w.Length < 2 || w[0] != "tap" || !int.TryParse(w[1], out int n) || n < 0 || n >= notes_.Count || notes_[n].until < DateTime.Now)
                throw new HostError("notify tap N takes a notification that is still shown");
            note = notes_[n];
            // A tapped notification can't be tapped again, as SetAutoCancel(true) removes it on
            // Android.
            notes_[n] = (note.title, note.command, DateTime.MinValue);
        }
        ReceiveNotification(note.title, note.command);
    }

    // IGlobalTouch: `touch` sends one touch down and one up, with the time it was held.
    public void Subscribe(EventHandler handler) => touch_.Add(handler);

    public void Unsubscribe(EventHandler handler) => touch_.Remove(handler);

    /// <summary>
    /// Touches go only to the IGlobalTouch subscribers and no view under the point receives them,
    /// whereas MainActivity.DispatchTouchEvent also passes each touch on to the views.
    /// </summary>
    void Touch(Point point, double seconds)
    {
        foreach (var down in new[] { true, false })
            foreach (var h in touch_.ToList())
                h(this, new FenroMex.Utils.TouchEventArgs(down, point, down ? 0 : seconds));
    }

    class HostTicker : Ticker
    {
        readonly Phone phone_;
        Timer timer_;

        public HostTicker(Phone phone)
        {
            phone_ = phone;
        }

        /// <summary>
        /// Signals every 16 ms from a thread-pool timer through the UI queue, not from the
        /// display's frame timing.
        /// </summary>
        protected override void EnableTimer() => timer_ = new Timer(_ => phone_.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            timer_?.Dispose();
            timer_ = null;
        }
    }

    class Screen : DeviceInfo
    {
        /// <summary>
        /// A fixed screen of 400 by 800 scaled units whatever the device display; the display
        /// supplies only the density.
        /// </summary>
        public override Size PixelScreenSize => new Size(W * Density, H * Density);
        public override Size ScaledScreenSize => new Size(W, H);
        public override double ScalingFactor => Density;
    }
}

// Stands in for CustomMapRenderer: hands the map AddOverlay, keeps the overlays, gives map elements native ids.
class HostMap : AddOverlay
{
    public readonly CustomMap Map;
    public readonly List<HostOverlay> Overlays = new();
    int ids_;

    public HostMap(CustomMap map)
    {
        Map = map;
        foreach (var e in map.MapElements)
            NewId(e);
        map.MapElements.CollectionChanged += (s, e) =>
        {
            foreach (MapElement m in e.NewItems ?? new MapElement[0])
                NewId(m);
        };
        map.OnMap(this);
    }

    void NewId(MapElement e) => e.MapElementId = (e is Polygon ? "pg" : e is Polyline ? "pl" : "ci") + ids_++;

    public IOverlay AddOverlay(string image, Position bottom_left, float bearing, float width_m, float anchor_x, float anchor_y)
    {
        var overlay = new HostOverlay(this, "go" + ids_++, true) { Image = image, WidthM = width_m };
        overlay.SetPosition(bottom_left, bearing);
        Overlays.Add(overlay);
        return overlay;
    }

    public IOverlay AddOverlay(int[] image, int height, int width, Position bottom_left, float bearing, float width_m)
    {
        var overlay = new HostOverlay(this, "go" + ids_++, false);
        overlay.Update(image, width, height, bottom_left, bearing, width_m);
        Overlays.Add(overlay);
        return overlay;
    }

    public string Describe()
    {
        var sb = new StringBuilder($"map: center {P(Map.VisibleRegion.Center)} span {Map.VisibleRegion.LatitudeDegrees:0.#####}x{Map.VisibleRegion.LongitudeDegrees:0.#####} {Map.MapType}");
        var polygons = Map.MapElements.OfType<Polygon>();
        var lines = Map.MapElements.OfType<Polyline>();
        var circles = Map.MapElements.OfType<Circle>();
        sb.Append(string.Concat(Map.Pins.Select((p, i) => $"\n  pin [{i}] \"{p.Label}\" {p.GetType().Name} {P(p.Position)}" + (p is MowerPin m ? $" heading {m.Rotation:0}" : ""))));
        sb.Append(string.Concat(polygons.Select((p, i) => $"\n  polygon [{i}] {p.MapElementId} {p.Geopath.Count} points from {P(p.Geopath.FirstOrDefault())}" + (p is AdvancedPolygon a && a.Holes?.Count > 0 ? $" with {a.Holes.Count} holes" : "") + (p is AdvancedPolygon c && c.IsClickable ? " clickable" : ""))));
        sb.Append(string.Concat(lines.Select((p, i) => $"\n  polyline [{i}] {p.MapElementId} {p.Geopath.Count} points {P(p.Geopath.FirstOrDefault())} to {P(p.Geopath.LastOrDefault())}")));
        sb.Append(string.Concat(circles.Select((c, i) => $"\n  circle [{i}] {c.MapElementId} {P(c.Center)} radius {c.Radius.Meters:0.#} m")));
        sb.Append(string.Concat(Overlays.Select((o, i) => $"\n  overlay [{i}] {o.Id} {o.Image} at {P(o.Position)} bearing {o.Bearing:0} width {o.WidthM:0.##} m" + (o.Visible ? "" : " hidden") + (o.Clickable ? " clickable" : ""))));
        return sb.ToString();
    }

    static string P(Position p) => FormattableString.Invariant($"{p.Latitude:0.000000},{p.Longitude:0.000000}");
}

class HostOverlay : IOverlay
{
    HostMap map_;
    public readonly string Id;
    public readonly bool Clickable;
    public string Image;
    public Position Position;
    public float Bearing, WidthM;
    public bool Visible = true;

    public HostOverlay(HostMap map, string id, bool clickable)
    {
        map_ = map;
        Id = id;
        Clickable = clickable;
    }

    // Like the native overlay, a second Remove finds its fields gone and throws.
    public void Remove()
    {
        map_.Overlays.Remove(this);
        map_ = null;
    }

    public void SetVisible(bool visible) => Visible = visible;

    public void SetPosition(Position bottom_left, float bearing)
    {
        Position = bottom_left;
        Bearing = bearing + 90;
    }

    public void Update(int[] image, int width, int height, Position bottom_left, float bearing, float width_m)
    {
        Image = $"{width}x{height} px ({image.Take(width * height).Count(px => px >>> 24 != 0)} not transparent)";
        SetPosition(bottom_left, bearing);
        WidthM = width_m;
    }
}
