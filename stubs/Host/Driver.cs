/*
 * Plays the Android host for the app in one process. It sets up Xamarin.Forms platform services,
 * runs UI work on its own UI thread, and after each piece of that work enables the top page and
 * sends Appearing and Disappearing. A caller starts with Start, then passes one command line at a
 * time to Run. Each command either gives a reason for refusing or acts on the UI thread, after
 * which WaitIdle lets the app settle and Screen prints the page as numbered lines. Commands name
 * elements by their numbers on the last printed screen, and dialogs the app raises wait in a list
 * until answer or back closes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Switch = Xamarin.Forms.Switch;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FenreNix.Host
{
    /// <summary>
    /// Runs the app as a phone would and takes a user's commands: it does what MainActivity and
    /// the renderers do (platform services, pages shown and enabled, appearing and disappearing,
    /// focus, dialogs), and prints the screen after each command. The console program and the
    /// tests drive the app through this class alone.
    /// </summary>
    public sealed class Driver : IDisposable
    {
        /// <summary>One numbered element of the printed screen.</summary>
        sealed class Line
        {
            public int Number;
            public int Depth;
            public string Text;
            public object Target;
        }

        /// <summary>A dialog the app is waiting on: an alert, an action sheet or a prompt.</summary>
        sealed class Dialog
        {
            public AlertArguments Alert;
            public ActionSheetArguments Sheet;
            public PromptArguments Prompt;
        }

        static readonly CultureInfo Culture = new CultureInfo("pt-BR");

        readonly UiThread _ui;
        readonly List<Dialog> _dialogs = new List<Dialog>();
        readonly List<string> _notices = new List<string>();
        readonly ConditionalWeakTable<VisualElement, object> _watched = new ConditionalWeakTable<VisualElement, object>();
        /// <summary>The row views a CollectionView made, for its current ItemsSource (a new source makes new rows).</summary>
        readonly ConditionalWeakTable<ItemsView, Tuple<object, Dictionary<object, View>>> _itemViews = new ConditionalWeakTable<ItemsView, Tuple<object, Dictionary<object, View>>>();
        readonly ActivityListener _httpListener;
        readonly object _subscriber = new object();
        int _http;
        Page _visible;
        VisualElement _focused;
        List<Line> _lines = new List<Line>();
        List<ToolbarItem> _toolbar = new List<ToolbarItem>();

        public Config Config { get; }

        public Driver(Config config)
        {
            Config = config;
            // The culture is fixed at pt-BR whatever the machine's settings, where a phone takes
            // it from the user's language and region, so every date and number the app formats or
            // parses follows pt-BR here.
            CultureInfo.DefaultThreadCurrentCulture = Culture;
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
            CultureInfo.CurrentCulture = Culture;
            CultureInfo.CurrentUICulture = Culture;
            System.IO.Directory.CreateDirectory(config.DiretorioDb);

            _ui = new UiThread { AfterWork = ShowPages, Unhandled = Crash };
            Device.PlatformServices = new PlatformServices(_ui);
            Device.Info = new PhoneInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.RegisterSingleton<AppWms.Servicos.IConfig>(config);

            // A new process on a phone starts with none of the last run's static state.
            foreach (var property in typeof(FenreNix.App).GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (property.CanWrite && property.SetMethod != null && property.SetMethod.IsStatic)
                    property.SetValue(null, null);
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
            Plugin.Media.CameraStandIn.Folder = System.IO.Path.Combine(config.DiretorioDb, "camera");

            MessagingCenter.Subscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName, (page, args) => AddDialog(new Dialog { Alert = args }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName, (page, args) => AddDialog(new Dialog { Sheet = args }));
            MessagingCenter.Subscribe<Page, PromptArguments>(_subscriber, Page.PromptSignalName, (page, args) => AddDialog(new Dialog { Prompt = args }));
            Xamarin.Essentials.Browser.Opened += OnBrowserOpened;

            _httpListener = new ActivityListener
            {
                ShouldListenTo = source => source.Name == "System.Net.Http",
                Sample = (ref ActivityCreationOptions<ActivityContext> options) => ActivitySamplingResult.AllData,
                ActivityStarted = activity => Interlocked.Increment(ref _http),
                ActivityStopped = activity => Interlocked.Decrement(ref _http),
            };
            ActivitySource.AddActivityListener(_httpListener);
        }

        /// <summary>Starts the app as a phone does: new App(), then SendStart().</summary>
        public static Driver Start(Config config)
        {
            var driver = new Driver(config);
            driver._ui.Invoke(() =>
            {
                var app = new FenreNix.App();
                app.DescendantAdded += (sender, e) => driver.Watch(e.Element);
                app.SendStart();
            });
            driver.WaitIdle();
            driver.Screen();
            return driver;
        }

        void OnBrowserOpened(string address)
        {
            lock (_notices)
            {
                _notices.Add("Browser opened: " + address);
            }
        }

        void Crash(Exception e)
        {
            lock (_notices)
            {
                // The exception only becomes a printed notice and the driver keeps running, where
                // on a phone an unhandled exception ends the process and every later command would
                // meet a closed app.
                _notices.Add("UNHANDLED EXCEPTION (the app would close): " + e.GetType().Name + ": " + e.Message);
            }
        }

        void AddDialog(Dialog dialog)
        {
            lock (_dialogs)
                _dialogs.Add(dialog);
        }

        /// <summary>The alert, action sheet or prompt on top, or null.</summary>
        Dialog TopDialog()
        {
            lock (_dialogs)
                return _dialogs.Count > 0 ? _dialogs[_dialogs.Count - 1] : null;
        }

        // ---------------------------------------------------------------- the renderer's part

        static Page Innermost(Page page)
        {
            while (true)
            {
                // A FlyoutPage resolves to its Detail whether or not IsPresented is set, so an
                // open flyout pane is never the page shown or printed, unlike Android where the
                // flyout slides over the detail and takes the taps.
                if (page is NavigationPage navigation && navigation.CurrentPage != null)
                    page = navigation.CurrentPage;
                else if (page is FlyoutPage flyout && flyout.Detail != null)
                    page = flyout.Detail;
                else if (page is MultiPage<Page> multi && multi.CurrentPage != null)
                    page = multi.CurrentPage;
                else
                    return page;
            }
        }

        static Page TopContainer(Application app)
        {
            var modal = app.NavigationProxy.ModalStack;
            return modal.Count > 0 ? modal[modal.Count - 1] : app.MainPage;
        }

        /// <summary>
        /// After each piece of UI work: the page on top is enabled and shown; the one it covers
        /// disappears. Runs on the UI thread.
        /// </summary>
        void ShowPages()
        {
            for (int turn = 0; turn < 10; turn++)
            {
                var app = Application.Current;
                if (app?.MainPage == null)
                    return;
                var container = TopContainer(app);
                app.MainPage.IsPlatformEnabled = true;
                container.IsPlatformEnabled = true;
                for (var page = container as NavigationPage; page?.CurrentPage != null; page = page.CurrentPage as NavigationPage)
                    page.CurrentPage.IsPlatformEnabled = true;
                var top = Innermost(container);
                top.IsPlatformEnabled = true;
                if (top == _visible)
                    return;
                var old = _visible;
                _visible = top;
                _focused = null;
                Watch(top);
                old?.SendDisappearing();
                top.SendAppearing();
            }
        }

        void Watch(Element element)
        {
            if (element is VisualElement visual && !_watched.TryGetValue(visual, out _))
            {
                _watched.Add(visual, null);
                visual.FocusChangeRequested += OnFocusChangeRequested;
            }
            foreach (var child in Children(element))
                Watch(child);
        }

        static IEnumerable<Element> Children(Element element)
        {
            // Only these four kinds of container are descended into, for focus watching and for
            // the printed screen alike, so views held by any other container are neither watched
            // nor printed, though on a phone a renderer would draw them.
            switch (element)
            {
                case ContentPage page: return page.Content != null ? new Element[] { page.Content } : new Element[0];
                case ScrollView scroll: return scroll.Content != null ? new Element[] { scroll.Content } : new Element[0];
                case ContentView view: return view.Content != null ? new Element[] { view.Content } : new Element[0];
                case Layout<View> layout: return layout.Children;
                default: return new Element[0];
            }
        }

        /// <summary>A view's Focus()/Unfocus(): answered as a phone does, so Focused/Unfocused run.</summary>
        void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs args)
        {
            var element = (VisualElement)sender;
            if (args.Focus)
                SetFocus(element);
            else if (_focused == element || element.IsFocused)
                ClearFocus(element);
            args.Result = true;
        }

        void SetFocus(VisualElement element)
        {
            if (_focused != element && _focused != null)
                ClearFocus(_focused);
            _focused = element;
            element.SetValue(VisualElement.IsFocusedPropertyKey, true);
        }

        void ClearFocus(VisualElement element)
        {
            if (_focused == element)
                _focused = null;
            element.SetValue(VisualElement.IsFocusedPropertyKey, false);
        }

        // ---------------------------------------------------------------- waiting

        /// <summary>
        /// Waits until the UI thread has had nothing to do, and no request has been in flight,
        /// for a short while, and the app's pending Task.Delay calls (a delay before a focus, say)
        /// have run out: what a user sees as a settled screen.
        /// </summary>
        public void WaitIdle(int timeoutMs = 90000)
        {
            const int quietMs = 150;
            var clock = Stopwatch.StartNew();
            long lastPosted = -1;
            long quietSince = 0;
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                bool idle = _ui.IsIdle(out long posted) && Volatile.Read(ref _http) == 0 && PendingDelays() == 0;
                if (!idle || posted != lastPosted)
                {
                    lastPosted = posted;
                    quietSince = clock.ElapsedMilliseconds;
                }
                else if (clock.ElapsedMilliseconds - quietSince >= quietMs)
                    return;
                Thread.Sleep(5);
            }
        }

        /// <summary>Whether a task's continuation is the app's own code (its async methods live in FenreNix).</summary>
        static bool AwaitedByApp(object continuation)
        {
            if (continuation == null)
                return false;
            var names = continuation.GetType().FullName;
            foreach (var field in continuation.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.GetValue(continuation) is Delegate action)
                    names += action.Target?.GetType().FullName;
            return names.Contains("FenreNix, Version=");
        }

        static readonly Type TimerQueueType = typeof(Timer).Assembly.GetType("System.Threading.TimerQueue");
        static readonly Type TimerQueueTimerType = typeof(Timer).Assembly.GetType("System.Threading.TimerQueueTimer");

        /// <summary>The app's Task.Delay calls still waiting for their time, read from the runtime's timer queues.</summary>
        static int PendingDelays()
        {
            try
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                var queues = (Array)TimerQueueType.GetProperty("Instances", all).GetValue(null);
                int count = 0;
                foreach (var queue in queues)
                    foreach (var head in new[] { "_shortTimers", "_longTimers" })
                        for (var timer = TimerQueueType.GetField(head, all).GetValue(queue); timer != null; timer = TimerQueueTimerType.GetField("_next", all).GetValue(timer))
                        {
                            var state = TimerQueueTimerType.GetField("_state", all).GetValue(timer);
                            if (state != null && state.GetType().Name.Contains("DelayPromise") && !(bool)TimerQueueTimerType.GetField("_canceled", all).GetValue(timer)
                                && AwaitedByApp(typeof(Task).GetField("m_continuationObject", all).GetValue(state)))
                                count++;
                        }
                return count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // ---------------------------------------------------------------- the screen

        /// <summary>Prints the screen: title, numbered elements, toolbar, dialogs and notices.</summary>
        public string Screen()
        {
            string text = null;
            _ui.Invoke(() => text = BuildScreen());
            return text;
        }

        string BuildScreen()
        {
            var output = new StringBuilder();
            var app = Application.Current;
            var page = app?.MainPage == null ? null : Innermost(TopContainer(app));
            if (page == null)
                return "(no page)";
            bool modal = app.NavigationProxy.ModalStack.Count > 0;
            output.AppendLine("== " + (string.IsNullOrEmpty(page.Title) ? "(no title)" : page.Title) + " [" + page.GetType().Name + (modal ? ", modal" : "") + "] ==");
            _lines = Walk(page);
            foreach (var line in _lines)
                output.AppendLine(new string(' ', 2 * line.Depth) + (line.Number > 0 ? line.Number.ToString().PadLeft(3) + " " : "    ") + (line.Text ?? "").Replace("\r\n", " / ").Replace("\n", " / ").TrimEnd(' ', '/'));
            _toolbar = page.ToolbarItems.ToList();
            if (_toolbar.Count > 0)
                output.AppendLine("Toolbar: " + string.Join(" | ", _toolbar.Select((item, i) => (i + 1) + " " + (string.IsNullOrEmpty(item.Text) ? "''" : item.Text))));
            if (page is ZXing.Net.Mobile.Forms.ZXingScannerPage)
                output.AppendLine("Scanner: the camera is reading barcodes (scan CODE)");
            if (Plugin.Media.CrossMedia.Current is Plugin.Media.CameraStandIn camera && camera.Pending != null)
                output.AppendLine("Camera: waiting for a picture " + camera.Pending.Name + " (photo FILE)");
            lock (_dialogs)
                for (int i = 0; i < _dialogs.Count; i++)
                    output.AppendLine((i == _dialogs.Count - 1 ? "" : "(under it) ") + Describe(_dialogs[i]));
            lock (_notices)
            {
                foreach (var notice in _notices)
                    output.AppendLine(notice);
                _notices.Clear();
            }
            return output.ToString();
        }

        static string Describe(Dialog dialog)
        {
            if (dialog.Alert != null)
                return "Alert: " + dialog.Alert.Title + " | " + dialog.Alert.Message + " [" + string.Join("/", new[] { dialog.Alert.Accept, dialog.Alert.Cancel }.Where(b => b != null)) + "]";
            if (dialog.Sheet != null)
                return "Action sheet: " + dialog.Sheet.Title + " [" + string.Join("/", new[] { dialog.Sheet.Destruction }.Concat(dialog.Sheet.Buttons ?? new string[0]).Concat(new[] { dialog.Sheet.Cancel }).Where(b => b != null)) + "]";
            return "Prompt: " + dialog.Prompt.Title + " | " + dialog.Prompt.Message + " (answer TEXT) [" + dialog.Prompt.Accept + "/" + dialog.Prompt.Cancel + "]";
        }

        List<Line> Walk(Page page)
        {
            var lines = new List<Line>();
            if (page is ContentPage content && content.Content != null)
                Walk(content.Content, 0, lines);
            int number = 0;
            foreach (var line in lines)
                if (line.Target != null)
                    line.Number = ++number;
            return lines;
        }

        static bool Tappable(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string Flags(VisualElement element)
        {
            var flags = new List<string>();
            if (!element.IsEnabled)
                flags.Add("disabled");
            if (element is InputView input && input.IsReadOnly)
                flags.Add("read-only");
            if (element.IsFocused)
                flags.Add("focused");
            if (element is View view && Tappable(view) && !(view is Button))
                flags.Add(view.GestureRecognizers.OfType<TapGestureRecognizer>().Any(r => r.NumberOfTapsRequired == 2)
                    ? (view.GestureRecognizers.OfType<TapGestureRecognizer>().Any(r => r.NumberOfTapsRequired <= 1) ? "tap, double tap" : "double tap") : "tap");
            return flags.Count > 0 ? " (" + string.Join(", ", flags) + ")" : "";
        }

        static string LabelText(Label label)
        {
            if (label.FormattedText != null)
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
            return label.Text;
        }

        void Walk(Element element, int depth, List<Line> lines)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            void Add(string text, object target) => lines.Add(new Line { Depth = depth, Text = text, Target = target });

            switch (element)
            {
                case Label label:
                    var text = LabelText(label);
                    if (!string.IsNullOrEmpty(text) || Tappable(label))
                        Add("Label: " + text + Flags(label), label);
                    return;
                case Entry entry:
                    Add(entry.GetType().Name + " [" + entry.Placeholder + "]: " + (entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text) + Flags(entry), entry);
                    return;
                case Editor editor:
                    Add("Editor [" + editor.Placeholder + "]: " + editor.Text + Flags(editor), editor);
                    return;
                case Button button:
                    Add("Button: " + (string.IsNullOrEmpty(button.Text) && button.ImageSource != null ? "(image " + Source(button.ImageSource) + ")" : button.Text) + Flags(button), button);
                    return;
                case ImageButton imageButton:
                    Add("ImageButton: " + Source(imageButton.Source) + Flags(imageButton), imageButton);
                    return;
                case Image image:
                    if (Tappable(image))
                        Add("Image: " + Source(image.Source) + Flags(image), image);
                    return;
                case Picker picker:
                    Add("Picker [" + picker.Title + "]: " + string.Join("; ", picker.Items.Select((item, i) => (i + 1) + ") " + item + (i == picker.SelectedIndex ? " (chosen)" : ""))) + Flags(picker), picker);
                    return;
                case DatePicker datePicker:
                    Add("DatePicker: " + datePicker.Date.ToString("dd/MM/yyyy") + Flags(datePicker), datePicker);
                    return;
                case Switch toggle:
                    Add("Switch: " + (toggle.IsToggled ? "on" : "off") + Flags(toggle), toggle);
                    return;
                case CheckBox check:
                    Add("CheckBox: " + (check.IsChecked ? "[x]" : "[ ]") + Flags(check), check);
                    return;
                case RadioButton radio:
                    Add("RadioButton: " + radio.Content + (radio.IsChecked ? " (x)" : " ( )") + Flags(radio), radio);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        Add("ActivityIndicator: running", null);
                    return;
                case SignaturePad.Forms.SignaturePadView pad:
                    Add("SignaturePad " + pad.CaptionText + ": " + (pad.IsBlank ? "blank (sign)" : "signed") + Flags(pad), pad);
                    return;
                case ListView list:
                    WalkList(list, depth, lines);
                    return;
                case CollectionView collection:
                    WalkCollection(collection, depth, lines);
                    return;
                case SwipeView swipe:
                    if (swipe.Content != null)
                        Walk(swipe.Content, depth, lines);
                    foreach (var items in new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems })
                        foreach (var item in items ?? Enumerable.Empty<ISwipeItem>())
                            if (item is SwipeItem swipeItem && swipeItem.IsVisible)
                                Add("Swipe: " + swipeItem.Text, swipeItem);
                    return;
            }

            if (element is View tappable && Tappable(tappable))
            {
                Add(element.GetType().Name + Flags(tappable), tappable);
                depth++;
            }
            IEnumerable<Element> children = Children(element);
            if (element is Grid grid)
                children = grid.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn);
            foreach (var child in children.ToList())
                Walk(child, depth, lines);
        }

        static string Source(ImageSource source) => source is FileImageSource file ? file.File : source?.GetType().Name;

        void WalkList(ListView list, int depth, List<Line> lines)
        {
            var items = (list.ItemsSource ?? new object[0]).Cast<object>().ToList();
            lines.Add(new Line { Depth = depth, Text = "ListView (" + items.Count + " rows; item N K" + (list.IsPullToRefreshEnabled ? "; refresh N" : "") + ")", Target = list });
            if (list.Header is View header)
                Walk(header, depth + 1, lines);
            var templated = (ITemplatedItemsList<Cell>)list.TemplatedItems;
            for (int i = 0; i < items.Count; i++)
            {
                // A cell is asked for on every row, not only for rows that fit on the screen,
                // where Android's list makes and recycles cells just for the visible rows; a long
                // list here prints and builds all of them.
                var cell = templated[i];
                lines.Add(new Line { Depth = depth + 1, Text = "row " + (i + 1) + (ReferenceEquals(list.SelectedItem, items[i]) ? " (selected)" : "") + ":" });
                switch (cell)
                {
                    case TextCell textCell:
                        lines.Add(new Line { Depth = depth + 2, Text = textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " / " + textCell.Detail) });
                        break;
                    case ViewCell viewCell when viewCell.View != null:
                        Watch(viewCell.View);
                        Walk(viewCell.View, depth + 2, lines);
                        break;
                }
                foreach (var action in cell.ContextActions)
                    lines.Add(new Line { Depth = depth + 2, Text = "Action: " + action.Text, Target = action });
            }
            if (list.Footer is View footer)
                Walk(footer, depth + 1, lines);
        }

        void WalkCollection(CollectionView collection, int depth, List<Line> lines)
        {
            var items = (collection.ItemsSource ?? new object[0]).Cast<object>().ToList();
            lines.Add(new Line { Depth = depth, Text = "CollectionView (" + items.Count + " rows; item N K)", Target = collection });
            if (items.Count == 0 && collection.EmptyView != null)
            {
                if (collection.EmptyView is View empty)
                    Walk(empty, depth + 1, lines);
                else
                    lines.Add(new Line { Depth = depth + 1, Text = collection.EmptyView.ToString() });
            }
            if (!_itemViews.TryGetValue(collection, out var cache) || !ReferenceEquals(cache.Item1, collection.ItemsSource))
            {
                _itemViews.Remove(collection);
                cache = Tuple.Create((object)collection.ItemsSource, new Dictionary<object, View>());
                _itemViews.Add(collection, cache);
            }
            var views = cache.Item2;
            for (int i = 0; i < items.Count; i++)
            {
                if (!views.TryGetValue(items[i], out var view))
                {
                    var template = collection.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(items[i], collection) : collection.ItemTemplate;
                    // Each row gets its own view, made once per item and kept while the
                    // ItemsSource instance stays the same, for every item rather than those on
                    // screen. Android's RecyclerView makes views only for visible rows and rebinds
                    // them to other items as the list scrolls, so state left on a row's view here
                    // stays with that item.
                    view = template?.CreateContent() as View ?? new Label { Text = items[i]?.ToString() };
                    view.BindingContext = items[i];
                    view.Parent = collection;
                    views[items[i]] = view;
                    Watch(view);
                }
                lines.Add(new Line { Depth = depth + 1, Text = "row " + (i + 1) + (ReferenceEquals(collection.SelectedItem, items[i]) ? " (selected)" : "") + ":" });
                Walk(view, depth + 2, lines);
            }
        }

        // ---------------------------------------------------------------- commands

        /// <summary>Runs one command line and returns the screen after it settles.</summary>
        public string Run(string commandLine)
        {
            string refusal;
            try
            {
                refusal = Execute(commandLine.Trim());
            }
            catch (TargetInvocationException e)
            {
                refusal = null;
                Crash(e.InnerException ?? e);
            }
            WaitIdle();
            var screen = Screen();
            return refusal == null ? screen : "! " + refusal + Environment.NewLine + screen;
        }

        Line Element(string number, out string refusal)
        {
            refusal = null;
            if (!int.TryParse(number, out int n))
            {
                refusal = "'" + number + "' is not an element number";
                return null;
            }
            var line = _lines.FirstOrDefault(l => l.Number == n);
            if (line == null)
            {
                refusal = "there is no element " + n + " on the screen";
                return null;
            }
            List<Line> now = null;
            _ui.Invoke(() => now = Walk(_visible ?? Innermost(TopContainer(Application.Current))));
            if (!now.Any(l => ReferenceEquals(l.Target, line.Target)))
            {
                refusal = "element " + n + " is no longer on the screen";
                return null;
            }
            if (line.Target is VisualElement visual && !visual.IsEnabled)
            {
                refusal = "element " + n + " is disabled";
                return null;
            }
            return line;
        }

        /// <summary>Does what the command says; returns why it can't, or null.</summary>
        string Execute(string commandLine)
        {
            var parts = commandLine.Split(new[] { ' ' }, 2);
            var verb = parts[0].ToLowerInvariant();
            var rest = parts.Length > 1 ? parts[1] : "";
            var args = rest.Split(new[] { ' ' }, 2, StringSplitOptions.None);

            switch (verb)
            {
                case "":
                case "show":
                    return null;
                case "answer":
                    return Answer(rest);
                case "back":
                    return Back();
            }

            if (TopDialog() != null)
                return "a dialog is waiting for an answer (answer TEXT, or back)";

            string refusal;
            Line line;
            switch (verb)
            {
                case "tap":
                    line = Element(args[0], out refusal);
                    int taps = args.Length > 1 && args[1].Trim() == "2" ? 2 : 1;
                    return line == null ? refusal : Tap(line, taps);
                case "type":
                    line = Element(args[0], out refusal);
                    if (line == null)
                        return refusal;
                    if (!(line.Target is InputView input))
                        return "element " + args[0] + " is not a text field";
                    if (input.IsReadOnly)
                        return "element " + args[0] + " is read-only";
                    var text = args.Length > 1 ? args[1] : "";
                    _ui.Invoke(() => SetFocus(input));
                    WaitIdle();
                    // The whole text arrives in one assignment, so TextChanged fires once per type
                    // command with the full value, where typing on a phone keyboard changes Text
                    // one character at a time. No soft keyboard is shown while the field holds
                    // focus.
                    _ui.Invoke(() => input.Text = text);
                    WaitIdle();
                    _ui.Invoke(() => ClearFocus(input));
                    return null;
                case "enter":
                    line = Element(args[0], out refusal);
                    if (line == null)
                        return refusal;
                    if (!(line.Target is Entry entry))
                        return "element " + args[0] + " is not an entry";
                    _ui.Invoke(() =>
                    {
                        if (!entry.IsFocused)
                            SetFocus(entry);
                    });
                    WaitIdle();
                    _ui.Invoke(() => entry.SendCompleted());
                    return null;
                case "item":
                    line = Element(args[0], out refusal);
                    if (line == null)
                        return refusal;
                    if (args.Length < 2 || !int.TryParse(args[1], out int k))
                        return "say which row: item N K";
                    return Item(line.Target, k);
                case "refresh":
                    line = Element(args[0], out refusal);
                    if (line == null)
                        return refusal;
                    if (!(line.Target is ListView pulled) || !pulled.IsPullToRefreshEnabled)
                        return "element " + args[0] + " is not a list that refreshes when pulled";
                    _ui.Invoke(() => ((IListViewController)pulled).SendRefreshing());
                    return null;
                case "pick":
                    line = Element(args[0], out refusal);
                    if (line == null)
                        return refusal;
                    if (!(line.Target is Picker picker))
                        return "element " + args[0] + " is not a picker";
                    if (args.Length < 2 || !int.TryParse(args[1], out int choice) || choice < 1 || choice > picker.Items.Count)
                        return "choose an item from 1 to " + picker.Items.Count;
                    // The index is set directly and no choice dialog opens first, as Android would
                    // show, so the picker never sits in an open state between a tap and a choice.
                    _ui.Invoke(() => picker.SelectedIndex = choice - 1);
                    return null;
                case "date":
                    line = Element(args[0], out refusal);
                    if (line == null)
                        return refusal;
                    if (!(line.Target is DatePicker datePicker))
                        return "element " + args[0] + " is not a date picker";
                    if (args.Length < 2 || !DateTime.TryParseExact(args[1].Trim(), "dd/MM/yyyy", Culture, DateTimeStyles.None, out var date))
                        return "give the date as dd/MM/yyyy";
                    _ui.Invoke(() => datePicker.Date = date);
                    return null;
                case "menu":
                    if (!int.TryParse(args[0], out int index) || index < 1 || index > _toolbar.Count)
                        return "the toolbar has items 1 to " + _toolbar.Count;
                    var toolbarItem = _toolbar[index - 1];
                    if (!toolbarItem.IsEnabled)
                        return "toolbar item " + index + " is disabled";
                    _ui.Invoke(() => ((IMenuItemController)toolbarItem).Activate());
                    return null;
                case "scan":
                    if (!(_visible is ZXing.Net.Mobile.Forms.ZXingScannerPage scanner))
                        return "no scanner is open";
                    if (string.IsNullOrEmpty(rest))
                        return "say the code: scan CODE";
                    scanner.Deliver(rest).Wait();
                    return null;
                case "photo":
                    if (!(Plugin.Media.CrossMedia.Current is Plugin.Media.CameraStandIn camera) || camera.Pending == null)
                        return "the camera is not open";
                    if (!System.IO.File.Exists(rest))
                        return "no such file: " + rest;
                    _ui.Invoke(() => camera.Answer(rest));
                    return null;
                case "sign":
                    var pad = _lines.Select(l => l.Target).OfType<SignaturePad.Forms.SignaturePadView>().FirstOrDefault();
                    if (pad == null)
                        return "there is no signature pad on the screen";
                    // The same five-point zigzag stroke is drawn every time on the first pad of
                    // the last printed screen, not a stroke a user traces, so the app only sees
                    // the pad stop being blank with this one fixed shape.
                    _ui.Invoke(() => pad.AddStroke(new[] { new Point(10, 40), new Point(30, 10), new Point(50, 40), new Point(70, 10), new Point(90, 40) }));
                    return null;
                default:
                    return "unknown command '" + verb + "' (tap, type, enter, item, refresh, pick, date, menu, answer, scan, photo, sign, back, show, quit)";
            }
        }

        /// <summary>A tap, or with taps 2 a double tap (only the recognizers that ask for two taps fire).</summary>
        string Tap(Line line, int taps)
        {
            switch (line.Target)
            {
                case Button button:
                    // Only Clicked is sent, where a finger on an Android button also sends Pressed
                    // and Released around it, so handlers of those two events never run from a tap
                    // here.
                    _ui.Invoke(button.SendClicked);
                    return null;
                case ImageButton imageButton:
                    _ui.Invoke(imageButton.SendClicked);
                    return null;
                case Switch toggle:
                    // The value flips with no touch animation or drag, as a phone's thumb swipe
                    // would give. Only the Toggled or CheckedChanged handlers see the change.
                    _ui.Invoke(() => toggle.IsToggled = !toggle.IsToggled);
                    return null;
                case CheckBox check:
                    _ui.Invoke(() => check.IsChecked = !check.IsChecked);
                    return null;
                case RadioButton radio:
                    _ui.Invoke(() => radio.IsChecked = true);
                    return null;
                case SwipeItem swipeItem:
                    _ui.Invoke(swipeItem.OnInvoked);
                    return null;
                case MenuItem menuItem:
                    _ui.Invoke(() => ((IMenuItemController)menuItem).Activate());
                    return null;
                case View view when Tappable(view):
                    var recognizers = view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(r => Math.Max(1, r.NumberOfTapsRequired) == taps).ToList();
                    if (recognizers.Count == 0)
                        return "element " + line.Number + " does not take " + (taps == 2 ? "a double tap" : "a single tap (try: tap " + line.Number + " 2)");
                    _ui.Invoke(() =>
                    {
                        foreach (var recognizer in recognizers)
                            recognizer.SendTapped(view);
                    });
                    return null;
                case InputView input:
                    _ui.Invoke(() => SetFocus(input));
                    return null;
                default:
                    return "element " + line.Number + " can't be tapped";
            }
        }

        string Item(object target, int k)
        {
            switch (target)
            {
                case ListView list:
                    var rows = (list.ItemsSource ?? new object[0]).Cast<object>().ToList();
                    if (k < 1 || k > rows.Count)
                        return "the list has rows 1 to " + rows.Count;
                    _ui.Invoke(() =>
                    {
                        var cell = ((ITemplatedItemsList<Cell>)list.TemplatedItems)[k - 1];
                        list.NotifyRowTapped(k - 1, cell);
                    });
                    return null;
                case CollectionView collection:
                    var items = (collection.ItemsSource ?? new object[0]).Cast<object>().ToList();
                    if (k < 1 || k > items.Count)
                        return "the list has rows 1 to " + items.Count;
                    if (collection.SelectionMode == SelectionMode.None)
                        return "this list does not select rows; tap an element of the row";
                    _ui.Invoke(() => collection.SelectedItem = items[k - 1]);
                    return null;
                default:
                    return "that element is not a list";
            }
        }

        string Answer(string text)
        {
            var dialog = TopDialog();
            if (dialog == null)
                return "no dialog is waiting for an answer";
            bool Is(string button) => button != null && string.Equals(button.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase);
            Action answer;
            if (dialog.Alert != null)
            {
                if (Is(dialog.Alert.Accept))
                    answer = () => dialog.Alert.SetResult(true);
                else if (Is(dialog.Alert.Cancel))
                    answer = () => dialog.Alert.SetResult(false);
                else
                    return "the alert's buttons are " + string.Join(", ", new[] { dialog.Alert.Accept, dialog.Alert.Cancel }.Where(b => b != null));
            }
            else if (dialog.Sheet != null)
            {
                var buttons = new[] { dialog.Sheet.Destruction, dialog.Sheet.Cancel }.Concat(dialog.Sheet.Buttons ?? new string[0]).Where(b => b != null).ToList();
                var chosen = buttons.FirstOrDefault(Is);
                if (chosen == null)
                    return "the action sheet's buttons are " + string.Join(", ", buttons);
                answer = () => dialog.Sheet.SetResult(chosen);
            }
            else
                answer = () => dialog.Prompt.SetResult(text);
            Close(dialog, answer);
            return null;
        }

        void Close(Dialog dialog, Action answer)
        {
            lock (_dialogs)
                _dialogs.Remove(dialog);
            _ui.Invoke(answer);
        }

        /// <summary>The hardware back button, as MainActivity passes it on.</summary>
        string Back()
        {
            var dialog = TopDialog();
            if (dialog != null)
            {
                // Back dismisses a dialog as its cancel button would.
                if (dialog.Alert != null)
                    Close(dialog, () => dialog.Alert.SetResult(false));
                else if (dialog.Sheet != null)
                    Close(dialog, () => dialog.Sheet.SetResult(dialog.Sheet.Cancel));
                else
                    Close(dialog, () => dialog.Prompt.SetResult(null));
                return null;
            }
            string refusal = null;
            // App.CallHardwareBackPressed is asked first and can swallow the press. If it does
            // not, the top modal page, or else the main page, gets OnBackButtonPressed, and a
            // modal that leaves it unhandled is popped. On the first page, where Android would
            // send the app to the background, the process keeps running and only a notice is
            // printed.
            _ui.Enqueue(async () =>
            {
                if (await FenreNix.App.CallHardwareBackPressed() == false)
                    return;
                var app = Application.Current;
                var modal = app.NavigationProxy.ModalStack;
                if (modal.Count > 0)
                {
                    if (!modal[modal.Count - 1].SendBackButtonPressed())
                        await app.MainPage.Navigation.PopModalAsync();
                }
                else if (!app.MainPage.SendBackButtonPressed())
                    lock (_notices)
                        _notices.Add("Back on the first page: the app went to the background");
            });
            return refusal;
        }

        public void Dispose()
        {
            Xamarin.Essentials.Browser.Opened -= OnBrowserOpened;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(_subscriber, Page.PromptSignalName);
            _httpListener.Dispose();
            _ui.Dispose();
        }
    }
}
