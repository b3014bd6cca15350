// The phone's screen as text: prints the shown page whenever it changes, and carries out typed
// commands (see Help). It sends Appearing and Disappearing when the shown page changes and marks
// shown pages platform-enabled, as a renderer would.
using System;
using System.Collections.Generic;
using System.Linq;
using CurtainController;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    class Screen
    {
        const string Help = "commands: tap TEXT [N] | type FIELD TEXT | pick TITLE ITEM | toggle [N] | time HH:MM | select TEXT | answer TEXT | back | menu | sleep | resume | wifi off | quit";
        readonly List<AlertArguments> alerts = new List<AlertArguments>();
        Page shown;
        string printed = "";

        public void Start()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => { alerts.Add(args); Refresh(); });
            Console.WriteLine(Help);
            Refresh();
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () => { Refresh(); return true; });
        }

        static readonly HashSet<NavigationPage> rendered = new HashSet<NavigationPage>();

        static Page Leaf(Page page)
        {
            page.IsPlatformEnabled = true;
            // As a renderer does, a pop finishes a moment later, after the code that asked for it.
            if (page is NavigationPage shownNav && rendered.Add(shownNav))
                ((INavigationPageController)shownNav).PopRequested += (s, e) =>
                {
                    var popped = new System.Threading.Tasks.TaskCompletionSource<bool>();
                    e.Task = popped.Task;
                    Device.BeginInvokeOnMainThread(() => popped.SetResult(true));
                };
            if (page is MasterDetailPage md)
                return Leaf(md.IsPresented ? md.Master : md.Detail);
            if (page is NavigationPage nav && nav.CurrentPage != null)
                return Leaf(nav.CurrentPage);
            return page;
        }

        public void Refresh()
        {
            Page leaf = Leaf(Application.Current.MainPage);
            if (leaf != shown)
            {
                Page old = shown;
                shown = leaf;
                old?.SendDisappearing();
                leaf.SendAppearing();
            }
            var lines = new List<string> { "== " + shown.Title + " ==" };
            if (shown.ToolbarItems.Count > 0)
                lines.Add("toolbar: " + string.Join("  ", shown.ToolbarItems.Select(t => "[" + t.Text + "]")));
            if (shown is ContentPage content && content.Content != null)
                lines.AddRange(Render(content.Content));
            if (alerts.Count > 0)
            {
                AlertArguments a = alerts[0];
                lines.Add("ALERT " + a.Title + ": " + a.Message.Replace("\n", " / ") + "  " +
                    string.Join("  ", new[] { a.Accept, a.Cancel }.Where(b => b != null).Select(b => "[" + b + "]")));
            }
            string text = string.Join("\n", lines);
            if (text != printed)
            {
                printed = text;
                Console.WriteLine("--------\n" + text);
            }
        }

        static string Mark(VisualElement v) => v.BackgroundColor != Color.Default && v.BackgroundColor != Color.White ? "*" : "";

        static IEnumerable<Element> Children(Element e) => ((IElementController)e).LogicalChildren;

        /// <summary>Lines for an element; a horizontal stack joins its children on one line.</summary>
        static List<string> Render(Element e)
        {
            var lines = new List<string>();
            if (e is VisualElement ve && !ve.IsVisible)
                return lines;
            switch (e)
            {
                case Label l: if (!string.IsNullOrEmpty(l.Text)) lines.Add(l.Text + Mark(l)); break;
                case Button b: lines.Add("[" + b.Text + Mark(b) + "]"); break;
                case Entry en: lines.Add("<" + en.Placeholder + ": " + en.Text + (en.IsEnabled ? "" : " (locked)") + ">"); break;
                case Xamarin.Forms.Switch s: lines.Add("{switch " + (s.IsToggled ? "on" : "off") + "}"); break;
                case Picker p: lines.Add("(" + p.Title + ": " + (p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "-") + " | " + string.Join(", ", p.Items) + ")"); break;
                case TimePicker t: lines.Add("(time " + t.Time.ToString(@"hh\:mm") + ")"); break;
                case ActivityIndicator a: if (a.IsRunning) lines.Add("(busy ...)"); break;
                case ListView list:
                    foreach (Cell cell in Rows(list))
                        lines.Add(" - " + string.Join("  ", cell is TextCell tc ? new List<string> { tc.Text } : Render(((ViewCell)cell).View)));
                    if (lines.Count == 0)
                        lines.Add(" (no rows)");
                    break;
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    string line = string.Join("  ", Children(e).SelectMany(Render));
                    if (line.Length > 0) lines.Add(line);
                    break;
                default:
                    foreach (Element child in Children(e))
                        lines.AddRange(Render(child));
                    break;
            }
            return lines;
        }

        static IEnumerable<Cell> Rows(ListView list) => ((ITemplatedItemsView<Cell>)list).TemplatedItems.Cast<Cell>();

        static IEnumerable<Element> All(Element e)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                yield break;
            yield return e;
            IEnumerable<Element> children = e is ListView list ? Rows(list).Select(c => c is ViewCell vc ? vc.View : (Element)c) : Children(e);
            foreach (Element child in children)
                foreach (Element d in All(child))
                    yield return d;
        }

        List<T> Find<T>() where T : Element => shown is ContentPage c && c.Content != null ? All(c.Content).OfType<T>().ToList() : new List<T>();

        static (string, int) Numbered(string arg)
        {
            string[] words = arg.Split(' ');
            return words.Length > 1 && int.TryParse(words[^1], out int n) ? (string.Join(" ", words[..^1]), n) : (arg, 1);
        }

        public void Command(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            bool done = true;
            switch (verb)
            {
                case "tap": done = Tap(arg); break;
                case "type":
                    Entry entry = null;
                    for (int i = arg.Length; i > 0 && entry == null; i = arg.LastIndexOf(' ', i - 1))
                        entry = Find<Entry>().FirstOrDefault(en => string.Equals(en.Placeholder, arg.Substring(0, i), StringComparison.OrdinalIgnoreCase));
                    if (entry == null) { done = false; break; }
                    entry.Text = arg.Substring(entry.Placeholder.Length).Trim();
                    break;
                case "pick":
                    Picker picker = Find<Picker>().FirstOrDefault(p => arg.StartsWith(p.Title + " ", StringComparison.OrdinalIgnoreCase));
                    int index = picker == null ? -1 : picker.Items.IndexOf(arg.Substring(picker.Title.Length + 1).Trim());
                    if (index < 0) { done = false; break; }
                    picker.SelectedIndex = index;
                    break;
                case "toggle":
                    var switches = Find<Xamarin.Forms.Switch>();
                    int n = arg.Length == 0 ? 1 : int.Parse(arg);
                    if (n < 1 || n > switches.Count) { done = false; break; }
                    switches[n - 1].IsToggled = !switches[n - 1].IsToggled;
                    break;
                case "time":
                    TimePicker time = Find<TimePicker>().FirstOrDefault();
                    if (time == null || !TimeSpan.TryParse(arg, out TimeSpan value)) { done = false; break; }
                    time.Time = value;
                    break;
                case "select":
                    done = false;
                    foreach (ListView list in Find<ListView>())
                        foreach (Cell cell in Rows(list))
                            if (!done && string.Join("  ", cell is TextCell tc ? new List<string> { tc.Text } : Render(((ViewCell)cell).View)).Contains(arg, StringComparison.OrdinalIgnoreCase))
                            {
                                list.SelectedItem = cell.BindingContext;
                                done = true;
                            }
                    break;
                case "answer":
                    AlertArguments alert = alerts.FirstOrDefault();
                    if (alert == null || !(string.Equals(arg, alert.Accept, StringComparison.OrdinalIgnoreCase) || string.Equals(arg, alert.Cancel, StringComparison.OrdinalIgnoreCase))) { done = false; break; }
                    alerts.Remove(alert);
                    alert.SetResult(string.Equals(arg, alert.Accept, StringComparison.OrdinalIgnoreCase));
                    break;
                case "back": Application.Current.MainPage.SendBackButtonPressed(); break;
                case "menu": ((MasterDetailPage)Application.Current.MainPage).IsPresented = true; break;
                case "sleep": Application.Current.SendSleep(); break;
                case "resume": Application.Current.SendResume(); break;
                case "wifi": if (arg == "off") DependencyService.Get<IWifiConnect>().DisableWifi(); else done = false; break;
                case "quit": Environment.Exit(0); break;
                default: done = false; break;
            }
            Console.WriteLine(done ? "> " + line : "? " + line + "  (" + Help + ")");
        }

        bool Tap(string arg)
        {
            (string text, int n) = Numbered(arg);
            ToolbarItem tool = shown.ToolbarItems.FirstOrDefault(t => string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase));
            if (tool != null)
            {
                ((IMenuItemController)tool).Activate();
                return true;
            }
            var targets = new List<Action>();
            foreach (Element e in shown is ContentPage c && c.Content != null ? All(c.Content) : Enumerable.Empty<Element>())
            {
                if (e is Button b && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase))
                    targets.Add(() => { if (b.IsEnabled) b.SendClicked(); });
                else if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap &&
                         All(v).OfType<Label>().Any(l => string.Equals(l.Text, text, StringComparison.OrdinalIgnoreCase)))
                    targets.Add(() => tap.SendTapped(v));
            }
            if (n < 1 || n > targets.Count)
                return false;
            targets[n - 1]();
            return true;
        }
    }
}
