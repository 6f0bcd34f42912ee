// The host's stand-in: the console driver, the stand-in for the phone's touch screen. A line of the
// input answers the dialog that is shown; otherwise it is a command: `show` prints the screen and
// numbers the views a user reads or touches, and tap, type, pick, toggle, date, refresh, tab and
// back act on them as a touch would (see Help); notify and network are what reaches a phone from
// outside (an opened push notification, the line coming and going). Each command runs on the main
// thread; the numbers are those of the last `show`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace TalkHost
{
    public sealed partial class Host
    {
        const string Help = "commands: show | tap <n> | tap t<n> (toolbar) | tap <n> <row> [<button text>] | type <n> <text> | "
            + "pick <n> <item text or number> | toggle <n> [<row>] | date <n> <yyyy-MM-dd> | refresh <n> | tab <title> | back | "
            + "notify <key>=<value>... | network none|on | quit";

        static readonly string[] Commands = { "show", "tap", "type", "pick", "toggle", "date", "refresh", "tab", "back", "notify", "network", "quit", "help" };

        readonly List<Element> views = new List<Element>();
        readonly List<ToolbarItem> toolbar = new List<ToolbarItem>();
        readonly Dictionary<ListView, List<object>> rows = new Dictionary<ListView, List<object>>();
        bool walked;

        /// <summary>A command failed; its message is printed and the run goes on.</summary>
        sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }

        bool DialogPending
        {
            get { lock (gate) return dialogs.Count > 0; }
        }

        /// <summary>
        /// One line of the console: the answer to the dialog shown, else a command. A line that is no
        /// command waits up to dialogWaitMs for a dialog to answer (a script's answer may come before
        /// its dialog).
        /// </summary>
        internal void Input(string line, int dialogWaitMs)
        {
            string[] words = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            if (!DialogPending && command.Length > 0 && !Commands.Contains(command))
                for (DateTime end = DateTime.UtcNow.AddMilliseconds(dialogWaitMs); !DialogPending && !stopped && DateTime.UtcNow < end;)
                    Thread.Sleep(50);
            if (DialogPending)
                Answer(line);
            else if (command == "quit")
            {
                // From this thread, which waits for the main thread to save Properties before the run ends.
                Print("> quit");
                EndOfInput();
                return;
            }
            else if (command.Length > 0)
            {
                Print("> " + line.Trim());
                try
                {
                    Run(() => Execute(command, words.Length > 1 ? words[1] : ""));
                }
                catch (CommandException e)
                {
                    Print(e.Message);
                }
                catch (Exception) when (stopped)
                {
                    // The run ended meanwhile.
                    return;
                }
                catch (TimeoutException e)
                {
                    Print(e.Message);
                }
                catch (Exception e)
                {
                    // What the app throws from a touch ends it, as on a phone.
                    Crash(e);
                }
            }
            Settle();
        }

        /// <summary>Lets the main thread run what the command or answer queued (bounded: animations may tick on).</summary>
        void Settle()
        {
            DateTime end = DateTime.UtcNow.AddSeconds(2);
            do
            {
                var done = new ManualResetEventSlim();
                Loop.Enqueue(done.Set);
                // Dropped once the run has ended.
                if (!done.Wait(2000))
                    return;
                Thread.Sleep(30);
            }
            while (Loop.Pending > 0 && DateTime.UtcNow < end);
        }

        void Execute(string command, string rest)
        {
            string[] args = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string text = args.Length > 1 ? args[1].Trim() : "";
            switch (command)
            {
                case "show":
                    Walk();
                    PrintScreen();
                    return;
                case "tap" when args.Length > 0 && args[0].StartsWith("t", StringComparison.OrdinalIgnoreCase):
                    ToolbarItem item = Numbered(toolbar, args[0].Substring(1), "toolbar item");
                    if (!item.IsEnabled)
                        throw new CommandException("toolbar item " + args[0] + " is disabled");
                    ((IMenuItemController)item).Activate();
                    return;
                case "tap" when args.Length > 0:
                    Element view = View(args[0]);
                    if (view is ListView list)
                        TapRow(list, text);
                    else if (text.Length > 0)
                        throw new CommandException("view " + args[0] + " is no list");
                    else
                        Tap(view);
                    return;
                case "type" when args.Length > 0:
                    if (!(View(args[0]) is InputView input) || !input.IsEnabled)
                        throw new CommandException("view " + args[0] + " is no enabled entry, editor or search bar");
                    input.Text = text;
                    (input as Entry)?.SendCompleted();
                    (input as Editor)?.SendCompleted();
                    (input as SearchBar)?.OnSearchButtonPressed();
                    return;
                case "pick" when args.Length > 0 && text.Length > 0:
                    Pick(View(args[0]), args[0], text);
                    return;
                case "toggle" when args.Length > 0:
                    Element toggled = View(args[0]);
                    if (toggled is ListView rowList && text.Length > 0)
                        toggled = ((ViewCell)RowCell(rowList, text, out _)).View is View rowView
                            ? Shown(rowView).FirstOrDefault(e => e is Switch || e is CheckBox || e is XLabs.Forms.Controls.CheckBox)
                            : null;
                    Toggle(toggled, args[0]);
                    return;
                case "date" when args.Length > 0:
                    if (!(View(args[0]) is DatePicker picker))
                        throw new CommandException("view " + args[0] + " is no date picker");
                    if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                        throw new CommandException("not a date (yyyy-MM-dd): " + text);
                    picker.Date = date;
                    return;
                case "refresh" when args.Length > 0:
                    if (!(View(args[0]) is ListView pulled) || !pulled.IsPullToRefreshEnabled)
                        throw new CommandException("view " + args[0] + " is no list that refreshes");
                    pulled.BeginRefresh();
                    return;
                case "notify" when rest.Trim().Length > 0:
                    // The push service's stand-in hands the opened notification to the app's handler.
                    var data = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(pair => pair.Split(new[] { '=' }, 2))
                        .ToDictionary(pair => pair[0], pair => (object)(pair.Length > 1 ? pair[1] : ""));
                    if (!Com.OneSignal.OneSignal.Current.OpenNotification(data))
                        throw new CommandException("the app registered no handler for notifications");
                    return;
                case "network" when rest.Trim() == "none" || rest.Trim() == "on":
                    // The device stand-in reads TALK_NETWORK at each check.
                    Environment.SetEnvironmentVariable("TALK_NETWORK", rest.Trim() == "none" ? "none" : null);
                    return;
                case "tab" when rest.Trim().Length > 0:
                    var tabs = Shown(Screen).OfType<TabbedPage>().FirstOrDefault()
                        ?? throw new CommandException("no tabs on the screen");
                    tabs.CurrentPage = tabs.Children.FirstOrDefault(p => Is(rest.Trim(), p.Title))
                        ?? throw new CommandException("no tab " + rest.Trim() + " (" + string.Join(", ", tabs.Children.Select(p => p.Title)) + ")");
                    return;
                case "back":
                    // As the Android head's back button: the popup on top, else the activity's own back.
                    Rg.Plugins.Popup.Popup.SendBackPressed(Back);
                    return;
                default:
                    throw new CommandException(Help);
            }
        }

        /// <summary>Forms' back on Android: the page on top handles it, else a modal is popped, else the app would leave.</summary>
        void Back()
        {
            if (Top().SendBackButtonPressed())
                return;
            if (App.NavigationProxy.ModalStack.Count > 0)
                App.MainPage.Navigation.PopModalAsync();
            else
                Print("(back: nothing to go back to; the app would go to the background)");
        }

        /// <summary>The views of the screen, in order: those a user reads or touches are numbered, with the toolbar items and the lists' rows.</summary>
        void Walk()
        {
            views.Clear();
            toolbar.Clear();
            rows.Clear();
            walked = true;
            foreach (Element element in Shown(Screen))
            {
                if (InList(element))
                    continue;
                if (element is Page page)
                    toolbar.AddRange(page.ToolbarItems);
                else if (Kind(element) != null)
                    views.Add(element);
                if (element is ListView list)
                    rows[list] = Cells(list).Select(c => c.BindingContext).ToList();
            }
        }

        static bool InList(Element element)
        {
            for (Element parent = element.Parent; parent != null; parent = parent.Parent)
                if (parent is ListView)
                    return true;
            return false;
        }

        static IEnumerable<Cell> Cells(ListView list)
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < items.Count; i++)
                yield return items[i];
        }

        void PrintScreen()
        {
            var pages = Shown(Screen).OfType<Page>().ToList();
            Print("screen: " + string.Join(" > ", pages.Where(p => p.GetType() != typeof(NavigationPage)).Select(Describe)));
            foreach (TabbedPage tabs in pages.OfType<TabbedPage>())
                Print("tabs: " + string.Join(" | ", tabs.Children.Select(p => p == tabs.CurrentPage ? "[" + p.Title + "]" : p.Title)));
            if (toolbar.Count > 0)
                Print("toolbar: " + string.Join("  ", toolbar.Select((t, i) => "t" + (i + 1) + " \"" + t.Text + "\"" + (t.IsEnabled ? "" : " (disabled)"))));
            for (int i = 0; i < views.Count; i++)
            {
                Element view = views[i];
                Print(string.Format("{0,3} {1}{2}", i + 1, Kind(view), view is VisualElement v && !v.IsEnabled ? " (disabled)" : ""));
                if (view is ListView list)
                {
                    int row = 0;
                    foreach (Cell cell in Cells(list).Take(rows[list].Count))
                    {
                        Print(string.Format("      {0}. {1}", ++row, string.Join(" | ", Texts(cell))));
                        // As a phone does for each row it draws (a list may load more when its last row appears).
                        ((IListViewController)list).SendCellAppearing(cell);
                    }
                }
            }
        }

        /// <summary>What a numbered view is and shows; null for the views that are not numbered.</summary>
        static string Kind(Element element)
        {
            switch (element)
            {
                case Label label:
                    string text = label.Text ?? label.FormattedText?.ToString();
                    if (Tappable(label))
                        return "tap: " + text;
                    return string.IsNullOrWhiteSpace(text) ? null : "label: " + text;
                case Entry entry:
                    return "entry" + Placeholder(entry) + ": " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text);
                case Editor editor:
                    return "editor" + Placeholder(editor) + ": " + editor.Text;
                case SearchBar search:
                    return "search bar" + Placeholder(search) + ": " + search.Text;
                case Button button:
                    return "button " + Name(button);
                case ImageButton image:
                    return "image button " + Image(image.Source);
                case Switch toggle:
                    return "switch: " + (toggle.IsToggled ? "on" : "off");
                case CheckBox check:
                    return "checkbox: " + (check.IsChecked ? "on" : "off");
                case XLabs.Forms.Controls.CheckBox check:
                    return "checkbox: " + (check.Checked ? "on" : "off");
                case Picker picker:
                    return "picker" + (string.IsNullOrEmpty(picker.Title) ? "" : " [" + picker.Title + "]") + ": " + (picker.Items.ElementAtOrDefault(picker.SelectedIndex) ?? "-")
                        + "  items: " + string.Join(" | ", picker.Items.Select((s, i) => (i + 1) + " " + s));
                case DatePicker date:
                    return "date: " + date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case ListView list:
                    return "list (" + ((ITemplatedItemsView<Cell>)list).TemplatedItems.Count + " rows)";
                case SegmentedControl.FormsPlugin.Abstractions.SegmentedControl segments:
                    return "segments: " + string.Join(" | ", segments.Children.Select((o, i) => i == segments.SelectedSegment ? "[" + o.Text + "]" : o.Text));
                // A layout with nothing visible in it has no size on a phone, and takes no tap.
                case View view when Tappable(view) && (!(view is Layout) || Shown(view).Skip(1).Any()):
                    string near = Near(view);
                    return "tap: " + (near.Length > 0 ? near : view is Image picture ? Image(picture.Source) : view.GetType().Name);
                default:
                    return null;
            }
        }

        static string Placeholder(InputView input) => string.IsNullOrEmpty(input.Placeholder) ? "" : " [" + input.Placeholder + "]";

        static bool Tappable(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string Name(Button button) =>
            string.IsNullOrEmpty(button.Text) ? Image(button.ImageSource) : "\"" + button.Text + "\"";

        static string Image(ImageSource source) =>
            "[" + ((source as FileImageSource)?.File ?? (source as UriImageSource)?.Uri?.Segments.Last()) + "]";

        /// <summary>The texts shown inside the view.</summary>
        static string Near(Element view) =>
            string.Join(" ", Shown(view).Skip(1).Select(TextOf).Where(t => !string.IsNullOrWhiteSpace(t)));

        static string TextOf(Element element)
        {
            switch (element)
            {
                case Label label: return label.Text ?? label.FormattedText?.ToString();
                case Button button: return Name(button);
                case ImageButton image: return Image(image.Source);
                case Image picture when picture.Source?.IsEmpty == false: return Image(picture.Source);
                case InputView input: return input.Text;
                case Switch toggle: return toggle.IsToggled ? "(on)" : "(off)";
                default: return null;
            }
        }

        /// <summary>The texts a row's cell shows (a renderer builds the cell from the list's ItemTemplate).</summary>
        static IEnumerable<string> Texts(Cell cell)
        {
            switch (cell)
            {
                case TextCell text:
                    return new[] { text.Text, text.Detail }.Where(t => !string.IsNullOrWhiteSpace(t));
                case ViewCell view:
                    return Shown(view.View).Select(TextOf).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim());
                default:
                    return Enumerable.Empty<string>();
            }
        }

        T Numbered<T>(List<T> list, string number, string what)
        {
            if (!walked)
                Walk();
            if (!int.TryParse(number, out int n) || n < 1 || n > list.Count)
                throw new CommandException("no " + what + " " + number + " (show numbers them)");
            return list[n - 1];
        }

        /// <summary>The view numbered n by the last show, if it is still on the screen.</summary>
        Element View(string number)
        {
            Element view = Numbered(views, number, "view");
            if (!Shown(Screen).Contains(view))
                throw new CommandException("view " + number + " is no longer on the screen (show again)");
            return view;
        }

        /// <summary>A touch: a button's click, else the tap of the view or of the nearest view around it that takes taps.</summary>
        static void Tap(Element view)
        {
            if (view is Button || view is ImageButton)
            {
                if (!((VisualElement)view).IsEnabled)
                    throw new CommandException("the button is disabled");
                (view as Button)?.SendClicked();
                (view as ImageButton)?.SendClicked();
                return;
            }
            for (Element e = view; e != null; e = e.Parent)
                if (e is View tapped && Tappable(tapped))
                {
                    foreach (TapGestureRecognizer tap in tapped.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(tapped);
                    return;
                }
            throw new CommandException("nothing to tap there");
        }

        /// <summary>A touch on a row: its selection as the list's renderer reports it, or a button inside its cell.</summary>
        void TapRow(ListView list, string rowAndButton)
        {
            string[] args = rowAndButton.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            Cell cell = RowCell(list, args.Length > 0 ? args[0] : "", out int index);
            if (args.Length < 2)
            {
                list.NotifyRowTapped(index, cell);
                return;
            }
            string text = args[1].Trim();
            Element target = (cell as ViewCell)?.View == null ? null
                : Shown(((ViewCell)cell).View).FirstOrDefault(e => (e is Button || e is ImageButton || e is View v && Tappable(v))
                    && (Is(text, TextOf(e)) || Is("\"" + text + "\"", TextOf(e)) || Is("[" + text + "]", TextOf(e)) || Is("tap: " + text, Kind(e))));
            if (target == null)
                throw new CommandException("no button " + text + " in that row");
            Tap(target);
        }

        /// <summary>The cell of the list's row of that number (from the last show), and its index.</summary>
        Cell RowCell(ListView list, string row, out int index)
        {
            object item = Numbered(rows[list], row, "row");
            List<Cell> cells = Cells(list).ToList();
            index = cells.FindIndex(c => Equals(c.BindingContext, item));
            if (index < 0)
                throw new CommandException("the row is no longer in the list (show again)");
            return cells[index];
        }

        static void Pick(Element view, string number, string choice)
        {
            switch (view)
            {
                case Picker picker:
                    picker.SelectedIndex = Choice(picker.Items.ToList(), choice);
                    return;
                case SegmentedControl.FormsPlugin.Abstractions.SegmentedControl segments:
                    segments.SelectedSegment = Choice(segments.Children.Select(o => o.Text).ToList(), choice);
                    return;
                default:
                    throw new CommandException("view " + number + " is no picker");
            }
        }

        /// <summary>The index of the item of that text, else of that number (from 1).</summary>
        static int Choice(List<string> items, string choice)
        {
            int index = items.FindIndex(s => Is(choice, s));
            if (index < 0 && int.TryParse(choice, out int n) && n >= 1 && n <= items.Count)
                index = n - 1;
            if (index < 0)
                throw new CommandException("no item " + choice);
            return index;
        }

        static void Toggle(Element view, string number)
        {
            if (view is VisualElement visual && !visual.IsEnabled)
                throw new CommandException("view " + number + " is disabled");
            switch (view)
            {
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return;
                case XLabs.Forms.Controls.CheckBox check:
                    check.Checked = !check.Checked;
                    return;
                default:
                    throw new CommandException("view " + number + " is no switch or checkbox");
            }
        }
    }
}
