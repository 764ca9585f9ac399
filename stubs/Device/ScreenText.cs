// The device program: a stand-in for an Android device and a plain text renderer. This part draws the screen as
// text: the Forms page on top (title, toolbar, labels, entries, buttons, switches, pickers, list and collection
// rows from their templates), or a native activity's views, then whatever dialog is open. Everything the person can
// act on gets a number; the numbers hold until the next screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Android.App;
using AlnoVio.Stubs;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AlnoVio.Stubs.Device
{
    /// <summary>A row of a ListView, as the platform taps it.</summary>
    sealed class ListRow
    {
        public ListView List;
        public int Group = -1;
        public int Index;
        public Cell Cell;
    }

    /// <summary>A cell of a TableView.</summary>
    sealed class TableRow
    {
        public TableView Table;
        public Cell Cell;
    }

    /// <summary>An item of a CollectionView or CarouselView.</summary>
    sealed class ItemsRow
    {
        public ItemsView View;
        public object Item;
    }

    /// <summary>The navigation bar's back arrow.</summary>
    sealed class NavigationBack
    {
        public NavigationPage Navigation;
    }

    /// <summary>A swipe of a CarouselView to the item before (-1) or after (+1).</summary>
    sealed class CarouselSwipe
    {
        public CarouselView View;
        public int Step;
    }

    /// <summary>The app's icon on the home screen.</summary>
    sealed class LauncherIcon
    {
    }

    /// <summary>A tap on a view that has a tap gesture.</summary>
    sealed class Tappable
    {
        public View View;
        public TapGestureRecognizer Gesture;
    }

    sealed class ScreenText
    {
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> ItemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        readonly StringBuilder text = new StringBuilder();
        public readonly List<object> Targets = new List<object>();
        /// <summary>A loading indicator or running activity indicator is on screen.</summary>
        public bool Busy;

        public override string ToString() => text.ToString();

        int Number(object target)
        {
            Targets.Add(target);
            return Targets.Count;
        }

        void Line(int depth, string line) => text.Append(new string(' ', depth * 2)).AppendLine(line);

        public void Home(string label)
        {
            Line(0, "== Home screen (the app is not in front) ==");
            Line(1, $"({Number(new LauncherIcon())}) {label} (app icon)");
        }

        // ---- Forms pages ----

        /// <summary>The page on screen, after the flyout menu while that is open (a split menu is always open).</summary>
        public void Page(Page page)
        {
            var flyout = Ancestors(page).OfType<FlyoutPage>().FirstOrDefault();
            if (flyout != null && flyout.IsPresented)
            {
                Line(0, $"== Menu ({Describe(flyout.Flyout)}) ==");
                PageContent(flyout.Flyout, 1);
            }
            Line(0, $"== {Describe(page)} ==");
            if (page.Parent is NavigationPage navigation && navigation.StackDepth > 1 && NavigationPage.GetHasBackButton(page))
                Line(1, $"({Number(new NavigationBack { Navigation = navigation })}) < back");
            foreach (var item in new[] { page }.Concat(Ancestors(page).OfType<Page>()).SelectMany(p => p.ToolbarItems))
                Line(1, $"({Number(item)}) [toolbar: {item.Text}]{Disabled(item.IsEnabled)}");
            if (page.IsBusy)
            {
                Line(1, "(busy)");
                Busy = true;
            }
            PageContent(page, 1);
        }

        static string Describe(Page page) =>
            string.IsNullOrEmpty(page.Title) ? page.GetType().Name : $"{page.Title} ({page.GetType().Name})";

        static IEnumerable<Element> Ancestors(Element element)
        {
            for (var parent = element.Parent; parent != null; parent = parent.Parent)
                yield return parent;
        }

        void PageContent(Page page, int depth)
        {
            if (page is ContentPage content)
            {
                if (content.Content != null)
                    View(content.Content, depth);
            }
            else if (page is IPageContainer<Page> container && container.CurrentPage != null)
                PageContent(container.CurrentPage, depth);
            else if (page is FlyoutPage flyout && flyout.Detail != null)
                PageContent(flyout.Detail, depth);
        }

        // ---- Forms views ----

        void View(Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            var view = element as View;
            var tap = view?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            switch (element)
            {
                case SignaturePad.Forms.SignaturePadView pad:
                    Line(depth, $"[signature pad: {(pad.IsBlank ? "blank" : pad.Strokes.Count() + " stroke(s)")}; sign draws on it]");
                    return;
                case ZXing.Net.Mobile.Forms.ZXingScannerView scanner:
                    Line(depth, $"[QR scanner: {(scanner.IsScanning ? "scanning; scan TEXT reads a code" : "off")}]");
                    return;
                case Label label:
                    var labelText = label.FormattedText != null ? label.FormattedText.ToString() : label.Text;
                    if (string.IsNullOrWhiteSpace(labelText))
                        break;
                    labelText = OneLine(labelText);
                    Line(depth, tap != null ? $"({Number(new Tappable { View = label, Gesture = tap })}) {labelText}" : labelText);
                    return;
                case Button button:
                    Line(depth, $"({Number(button)}) [ {OneLine(button.Text)} ]{Disabled(button.IsEnabled)}");
                    return;
                case ImageButton imageButton:
                    Line(depth, $"({Number(imageButton)}) [ image button ]{Disabled(imageButton.IsEnabled)}");
                    return;
                case Entry entry:
                    Line(depth, $"({Number(entry)}) entry{Hint(entry.Placeholder)}: {(entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text)}{Disabled(entry.IsEnabled)}");
                    return;
                case Editor editor:
                    Line(depth, $"({Number(editor)}) editor{Hint(editor.Placeholder)}: {OneLine(editor.Text)}{Disabled(editor.IsEnabled)}");
                    return;
                case SearchBar search:
                    Line(depth, $"({Number(search)}) search{Hint(search.Placeholder)}: {search.Text}");
                    return;
                case Switch toggle:
                    Line(depth, $"({Number(toggle)}) switch: {(toggle.IsToggled ? "on" : "off")}{Disabled(toggle.IsEnabled)}");
                    return;
                case CheckBox check:
                    Line(depth, $"({Number(check)}) checkbox: {(check.IsChecked ? "[x]" : "[ ]")}{Disabled(check.IsEnabled)}");
                    return;
                case Picker picker:
                    Line(depth, $"({Number(picker)}) picker{Hint(picker.Title)}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "-")}  options: {string.Join(" | ", picker.Items)}{Disabled(picker.IsEnabled)}");
                    return;
                case DatePicker date:
                    Line(depth, $"({Number(date)}) date: {date.Date:yyyy-MM-dd}{Disabled(date.IsEnabled)}");
                    return;
                case TimePicker time:
                    Line(depth, $"({Number(time)}) time: {time.Time:hh\\:mm}{Disabled(time.IsEnabled)}");
                    return;
                case Stepper stepper:
                    Line(depth, $"({Number(stepper)}) stepper: {stepper.Value.ToString(CultureInfo.InvariantCulture)}");
                    return;
                case Slider slider:
                    Line(depth, $"({Number(slider)}) slider: {slider.Value.ToString(CultureInfo.InvariantCulture)}");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Line(depth, "(busy)");
                        Busy = true;
                    }
                    return;
                case ProgressBar progress:
                    Line(depth, $"progress: {progress.Progress * 100:0}%");
                    return;
                case WebView web:
                    Line(depth, "[web] " + (web.Source is UrlWebViewSource url ? url.Url : web.Source is HtmlWebViewSource html ? OneLine(html.Html) : ""));
                    // Android's WebView serves file:///android_asset/ from the app's Assets.
                    const string assets = "file:///android_asset/";
                    if (web.Source is UrlWebViewSource asset && asset.Url != null && asset.Url.StartsWith(assets) && System.IO.File.Exists(System.IO.Path.Combine(AndroidHost.AssetsDirectory, asset.Url.Substring(assets.Length))))
                        foreach (var text in PageText(System.IO.File.ReadAllText(System.IO.Path.Combine(AndroidHost.AssetsDirectory, asset.Url.Substring(assets.Length)))))
                            Line(depth + 1, text);
                    return;
                case Image image:
                    if (tap != null)
                        Line(depth, $"({Number(new Tappable { View = image, Gesture = tap })}) [image]");
                    return;
                case ListView list:
                    ListView(list, depth);
                    return;
                case TableView table:
                    TableView(table, depth);
                    return;
                case ItemsView items:
                    ItemsView(items, depth);
                    return;
            }
            if (tap != null)
            {
                Line(depth, $"({Number(new Tappable { View = view, Gesture = tap })}) [tap]");
                depth++;
            }
            var children = ((IElementController)element).LogicalChildren;
            // A web view a renderer made: its address and the text of the page it loaded.
            var native = view == null ? null : (Xamarin.Forms.Platform.Android.FormsPlatform.GetRenderer(view) as Android.Views.ViewGroup)?.Children.OfType<Android.Webkit.WebView>().FirstOrDefault();
            if (native != null)
            {
                Line(depth, $"[web{(native.IsLoading ? ", loading" : "")}{(native.StatusCode >= 400 ? ", HTTP " + native.StatusCode : "")}] {native.Url}");
                foreach (var text in PageText(native.Html))
                    Line(depth + 1, text);
            }
            // A view the platform draws (a renderer's), shown by its name.
            else if (children.Count == 0 && view != null && !(view is BoxView) && view.GetType().Namespace != typeof(View).Namespace)
                Line(depth, $"[{view.GetType().Name}]");
            foreach (var child in children)
                View(child, depth);
        }

        void ListView(ListView list, int depth)
        {
            if (list.Header is View header)
                View(header, depth);
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    if (group.HeaderContent != null)
                        Cell(group.HeaderContent, null, depth);
                    for (var i = 0; i < group.Count; i++)
                        Cell(group[i], new ListRow { List = list, Group = g, Index = i, Cell = group[i] }, depth + 1);
                }
            }
            else
            {
                for (var i = 0; i < items.Count; i++)
                    Cell(items[i], new ListRow { List = list, Index = i, Cell = items[i] }, depth);
            }
            if (items.Count == 0)
                Line(depth, "(empty list)");
            if (list.Footer is View footer)
                View(footer, depth);
            if (list.IsRefreshing)
            {
                Line(depth, "(refreshing)");
                Busy = true;
            }
        }

        void TableView(TableView table, int depth)
        {
            foreach (var section in table.Root)
            {
                if (!string.IsNullOrEmpty(section.Title))
                    Line(depth, section.Title);
                foreach (var cell in section)
                    Cell(cell, new TableRow { Table = table, Cell = cell }, depth + 1);
            }
        }

        /// <summary>A cell: one numbered row (when tappable); a view cell's content joined on that line when it holds nothing else to act on.</summary>
        void Cell(Cell cell, object row, int depth)
        {
            var prefix = row != null ? $"({Number(row)}) " : "";
            switch (cell)
            {
                case SwitchCell switchCell:
                    Line(depth, $"{prefix}{switchCell.Text}: {(switchCell.On ? "on" : "off")}");
                    return;
                case EntryCell entryCell:
                    Line(depth, $"{prefix}{entryCell.Label}: {entryCell.Text}");
                    return;
                case TextCell textCell:
                    Line(depth, $"{prefix}{textCell.Text}{(string.IsNullOrEmpty(textCell.Detail) ? "" : " - " + textCell.Detail)}");
                    return;
                case ViewCell viewCell when viewCell.View != null:
                    Nested(prefix, viewCell.View, depth);
                    return;
                default:
                    Line(depth, prefix + "(row)");
                    return;
            }
        }

        /// <summary>Renders the view under the row's number; puts it on the row's line when it is a few plain lines.</summary>
        void Nested(string prefix, View content, int depth)
        {
            var inner = new ScreenText();
            inner.Targets.AddRange(Targets);
            inner.View(content, 0);
            Busy |= inner.Busy;
            var lines = inner.text.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            if (inner.Targets.Count == Targets.Count && lines.Count <= 6)
            {
                Line(depth, prefix + string.Join(" | ", lines.Select(l => l.Trim())));
                return;
            }
            Line(depth, prefix.Length > 0 ? prefix + "row:" : "row:");
            foreach (var line in lines)
                Line(depth + 1, line);
            Targets.Clear();
            Targets.AddRange(inner.Targets);
        }

        void ItemsView(ItemsView itemsView, int depth)
        {
            var items = itemsView.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (items.Count == 0)
            {
                if (itemsView.EmptyView is string empty)
                    Line(depth, empty);
                else if (itemsView.EmptyView is View emptyView)
                    View(emptyView, depth);
                else
                    Line(depth, "(empty list)");
                return;
            }
            var shown = items;
            if (itemsView is CarouselView carousel)
            {
                var position = Math.Max(0, Math.Min(carousel.Position, items.Count - 1));
                Line(depth, $"carousel: item {position + 1} of {items.Count}");
                if (position > 0)
                    Line(depth, $"({Number(new CarouselSwipe { View = carousel, Step = -1 })}) < previous item");
                if (position < items.Count - 1)
                    Line(depth, $"({Number(new CarouselSwipe { View = carousel, Step = 1 })}) next item >");
                shown = new List<object> { items[position] };
            }
            var selected = (itemsView as SelectableItemsView)?.SelectedItem;
            foreach (var item in shown)
            {
                var prefix = (itemsView is CarouselView ? "" : $"({Number(new ItemsRow { View = itemsView, Item = item })}) ") + (item == selected && selected != null ? "* " : "");
                var content = ItemView(itemsView, item);
                if (content == null)
                    Line(depth, prefix + item);
                else
                    Nested(prefix, content, depth);
            }
        }

        /// <summary>The item's view from the template, made once per item and kept with the items view.</summary>
        internal static View ItemView(ItemsView itemsView, object item)
        {
            var template = itemsView.ItemTemplate;
            if (template == null || item == null)
                return null;
            // Each item's view is built once from the template and kept for as long as the items
            // view lives, so the same view object, with whatever state it holds, comes back on
            // every later screen. Xamarin.Forms on Android works otherwise: it builds item views
            // through a RecyclerView, which reuses them for other items as the list scrolls.
            var views = ItemViews.GetOrCreateValue(itemsView);
            if (!views.TryGetValue(item, out var view))
            {
                if (template is DataTemplateSelector selector)
                    template = selector.SelectTemplate(item, itemsView);
                view = template.CreateContent() as View;
                if (view == null)
                    return null;
                view.BindingContext = item;
                view.Parent = itemsView;
                views[item] = view;
            }
            return view;
        }

        // ---- native activities ----

        public void Activity(Activity activity, string label, Func<int, string> layoutName, Func<int, string> idName)
        {
            Line(0, $"== {activity.GetType().Name}{(string.IsNullOrEmpty(label) ? "" : " (" + label + ")")}{(activity.ContentLayoutId != 0 ? ", layout " + layoutName(activity.ContentLayoutId) : "")} ==");
            foreach (var pair in activity.Views.OrderBy(v => v.Key))
                NativeView(pair.Value, idName(pair.Key), 1);
        }

        void NativeView(Android.Views.View view, string name, int depth)
        {
            var prefix = string.IsNullOrEmpty(name) ? "" : name + ": ";
            switch (view)
            {
                case Android.Widget.Button button:
                    Line(depth, $"({Number(button)}) [ {prefix}{button.Text} ]{Disabled(button.Enabled)}");
                    break;
                case Android.Widget.TextView textView:
                    Line(depth, prefix + OneLine(textView.Text));
                    break;
                case Android.Views.ViewGroup group:
                    if (name != null)
                        Line(depth, prefix.TrimEnd(' ', ':'));
                    foreach (var child in group.Children)
                        NativeView(child, null, depth + 1);
                    break;
                default:
                    Line(depth, $"[{name ?? view.GetType().Name}]");
                    break;
            }
        }

        // ---- dialogs ----

        public void PermissionRequest(PermissionRequest request, string appLabel)
        {
            // Each permission is shown only by the part of its name after the last dot, so
            // android.permission.CAMERA shows as CAMERA. Android's own dialog shows a worded
            // description of the permission instead of its name.
            Line(0, $"-- Android asks: allow {appLabel} {string.Join(", ", request.Permissions.Select(p => p.Substring(p.LastIndexOf('.') + 1)))}? --");
            Line(1, "answer Allow | Deny");
        }

        public void NativeDialog(Dialog dialog)
        {
            Line(0, $"-- dialog{(string.IsNullOrEmpty(dialog.Title) ? "" : ": " + dialog.Title)} --");
            if (!string.IsNullOrEmpty(dialog.Message))
                Line(1, OneLine(dialog.Message));
            if (dialog.View != null)
                NativeView(dialog.View, null, 0);
            if (dialog.Buttons.Count > 0)
                Line(1, "answer " + string.Join(" | ", dialog.Buttons.OrderByDescending(b => b.Key).Select(b => b.Value)));
        }

        public void FormsDialog(object dialog)
        {
            switch (dialog)
            {
                case AlertArguments alert:
                    Line(0, $"-- alert{(string.IsNullOrEmpty(alert.Title) ? "" : ": " + alert.Title)} --");
                    if (!string.IsNullOrEmpty(alert.Message))
                        Line(1, OneLine(alert.Message));
                    Line(1, "answer " + string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)));
                    break;
                case ActionSheetArguments sheet:
                    Line(0, $"-- action sheet{(string.IsNullOrEmpty(sheet.Title) ? "" : ": " + sheet.Title)} --");
                    Line(1, "answer " + string.Join(" | ", new[] { sheet.Destruction }.Concat(sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Cancel }).Where(b => b != null)));
                    break;
                case PromptArguments prompt:
                    Line(0, $"-- prompt{(string.IsNullOrEmpty(prompt.Title) ? "" : ": " + prompt.Title)} --");
                    if (!string.IsNullOrEmpty(prompt.Message))
                        Line(1, OneLine(prompt.Message));
                    Line(1, $"answer {prompt.Accept} TEXT{(string.IsNullOrEmpty(prompt.Placeholder) ? "" : " (" + prompt.Placeholder + ")")} | {prompt.Cancel}");
                    break;
            }
        }

        public void DeviceDialog(DeviceDialog dialog)
        {
            Line(0, $"-- {dialog.Kind}{(string.IsNullOrEmpty(dialog.Title) ? "" : ": " + dialog.Title)} --");
            if (!string.IsNullOrEmpty(dialog.Message))
                Line(1, OneLine(dialog.Message));
            var ok = dialog.Kind == "prompt" ? dialog.OkText + " TEXT" + (string.IsNullOrEmpty(dialog.Placeholder) ? "" : " (" + dialog.Placeholder + ")") : dialog.OkText;
            Line(1, "answer " + string.Join(" | ", new[] { ok, dialog.CancelText }.Where(b => !string.IsNullOrEmpty(b))));
        }

        public void Loading(string loading)
        {
            Line(0, $"-- loading: {loading} --");
            Busy = true;
        }

        public void Camera(CameraRequest request) => Line(0, $"-- camera open ({request.Path}); photo takes the picture --");

        // ---- helpers ----

        static string Disabled(bool enabled) => enabled ? "" : " (disabled)";

        static string Hint(string hint) => string.IsNullOrEmpty(hint) ? "" : $" ({hint})";

        /// <summary>The text of an HTML page, a line per block, without scripts and styles.</summary>
        static IEnumerable<string> PageText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return Enumerable.Empty<string>();
            var text = System.Text.RegularExpressions.Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(text, @"</?(p|div|h\d|tr|li|br|table|form|section|main)\b[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(text, @"</t[dh]>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", ""));
            return text.Split('\n').Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
        }

        static string OneLine(string value) =>
            value == null ? "" : string.Join(" ", value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
    }
}
