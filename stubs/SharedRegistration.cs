// Stand-in for the maker's SharedRegistration library, a licence server client. It always refuses:
// there is no active licence, so the program runs in its reduced mode.
using System.Windows;
using System.Windows.Controls;

namespace SharedRegistration;

public static class LicensingClient
{
    public static bool HasActive() => false;
}

public static class Brand
{
    static string product = "", version = "";

    public static void Configure(string id, string name, string version) { product = name; Brand.version = version; }

    /// <summary>The "Registration & trials" menu.</summary>
    public static MenuItem Menu(Window owner)
    {
        var menu = new MenuItem { Header = "Registration & trials" };
        void Item(string header, string text) { var item = new MenuItem { Header = header }; item.Click += (_, _) => MessageBox.Show(owner, text, product + " " + version); menu.Items.Add(item); }
        Item("Licence status…", "No active licence. Reduced mode: up to 100 bookings per workspace; existing work stays available.");
        Item("Start a trial…", "The licence server refused the trial request. Reduced mode stays in force.");
        Item("Register…", "The licence server refused the registration request. Reduced mode stays in force.");
        return menu;
    }
}
