// The device host: stands in for the phone that runs CountStockMobile. It starts the app as the phone does, runs
// the main thread, shows the page on top after each action and when it changes, and every alert or toast when
// shown, and reads a user's actions from standard input:
//   tab N | tap NAME | type NAME TEXT | enter NAME | row N | pick NAME N | back | scan FILE | quit
// Arguments ADDRESS PORT, when given, set the app's server before it starts, as a phone's set-up would.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using CountStockMobile;
using CountStockMobile.Models;
using CountStockMobile.Services;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;

static class Program
{
    static string shown;

    static void Main(string[] args)
    {
        if (args.Length == 2)
        {
            clsSettings.strSettingsConnectionString = "Data Source=" + clsSettings.strDocumentsPath + "/settings.sqlite";
            clsData.CreateSettingsFile();
            clsData.WriteSettingsFile(args[0], int.Parse(args[1]));
        }
        DeviceScreen.Shown += text => Console.WriteLine("** " + text);
        var app = new App();
        app.SendStart();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string action = line;
                Device.BeginInvokeOnMainThread(() => Act(app, action));
            }
            Device.BeginInvokeOnMainThread(() => Act(app, "quit"));
        }) { IsBackground = true }.Start();
        while (true)
        {
            Device.RunMainThread(Timeout.Infinite);
            string screen = Screen(app);
            if (screen != shown)
                Console.Write(shown = screen);
        }
    }

    static void Act(App app, string line)
    {
        string[] words = line.Split(new[] { ' ' }, 3);
        Page page = app.VisiblePage;
        Element Named(string name) => page.Descendants().First(e => e.StyleId == name);
        shown = null;
        try
        {
            switch (words[0])
            {
                case "tab":
                    var tabs = (TabbedPage)app.MainPage;
                    tabs.CurrentPage = tabs.Children[int.Parse(words[1])];
                    break;
                case "tap":
                    ((Button)Named(words[1])).SendClicked();
                    break;
                case "type":
                    var entry = (Entry)Named(words[1]);
                    entry.Focus();
                    entry.Text = words.Length > 2 ? words[2] : "";
                    break;
                case "enter":
                    ((Entry)Named(words[1])).SendCompleted();
                    break;
                case "row":
                    page.Descendants().OfType<ListView>().First().NotifyRowTapped(int.Parse(words[1]));
                    break;
                case "pick":
                    var picker = (Picker)Named(words[1]);
                    int index = int.Parse(words[2]);
                    if (index < 0 || index >= (picker.ItemsSource?.Count ?? 0))
                        throw new ArgumentOutOfRangeException(words[2], "the picker shows no such item");
                    picker.SelectedIndex = index;
                    break;
                case "back":
                    app.SendBackButtonPressed();
                    break;
                case "scan":
                    Result result = new BarcodeReader().Decode(new System.Drawing.Bitmap(words[1]));
                    Console.WriteLine("** Camera " + (result?.Text ?? "sees no barcode"));
                    if (result != null)
                    {
                        // The camera decodes on a thread of its own, once for each frame that shows the barcode.
                        ZXingScannerView camera = page.Descendants().OfType<ZXingScannerView>().First();
                        new Thread(() => { for (int frame = 0; frame < 2; frame++) camera.RaiseScanResult(result); }).Start();
                    }
                    break;
                case "quit":
                    Environment.Exit(0);
                    break;
                default:
                    Console.WriteLine("?? " + line);
                    return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.FormatException || ex is InvalidCastException || ex is ArgumentException)
        {
            Console.WriteLine("?? " + line + ": " + ex.Message);
            return;
        }
    }

    // The page on top, as the screen shows it.
    static string Screen(App app)
    {
        var tabs = (TabbedPage)app.MainPage;
        var screen = new StringBuilder("== " + string.Join(" | ", tabs.Children.Select((tab, i) => i + " " + ((NavigationPage)tab).RootPage.Title + (tab == tabs.CurrentPage ? " *" : ""))));
        Page page = app.VisiblePage;
        screen.AppendLine().AppendLine("# " + page.Title);
        foreach (Element e in page.Descendants().Where(e => e.StyleId != null))
        {
            string color = ((VisualElement)e).BackgroundColor.ToString();
            screen.AppendLine("  " + e.StyleId + ": " + Text(e) + (color != null ? " (" + color + ")" : ""));
            if (e is ListView list && list.ItemsSource != null)
            {
                int row = 0;
                foreach (object item in list.ItemsSource)
                    screen.AppendLine("    row " + row++ + ": " + string.Join(" ", item.GetType().GetProperties()
                        .Where(p => p.PropertyType == typeof(string) || p.PropertyType.IsPrimitive).Select(p => p.GetValue(item))));
            }
        }
        return screen.ToString();
    }

    static string Text(Element e)
    {
        switch (e)
        {
            case Label label: return label.Text;
            case Button button: return "[" + button.Text + "]" + (button.IsEnabled ? "" : " disabled");
            case Entry entry: return "<" + entry.Text + ">";
            case Image image: return image.Source?.ToString();
            case Picker picker: return "<" + picker.SelectedItem + "> of " + string.Join(", ", picker.ItemsSource?.Cast<object>() ?? new object[0]);
            default: return "";
        }
    }
}
