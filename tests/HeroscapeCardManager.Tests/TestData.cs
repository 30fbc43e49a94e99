using HeroscapeCardManager.Services;
using Microsoft.Data.Sqlite;

namespace HeroscapeCardManager.Tests;

/// <summary>A fresh data folder for each test, and cards written straight into its database.</summary>
public static class TestData
{
    /// <summary>Points the program's data folder at a new temporary folder and starts a session on it.</summary>
    public static string FreshDataFolder()
    {
        // A new folder per call, so no test sees another's database or backups.
        string root = Path.Combine(Path.GetTempPath(), "hcm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Both are set, so the data folder lands under root whichever variable the platform reads.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("APPDATA", root);
        // Cleared, so the session opens the default database rather than one a previous test
        // selected.
        DatabaseService.ActiveDbPath = null;
        DatabaseService.ActivePackageName = null;
        DatabaseService.InitialiseSession();
        // The folder the program resolved, which may lie below root.
        return DatabaseService.GetDataFolder();
    }

    /// <summary>Inserts a card into the session database and returns its id.</summary>
    public static int AddCard(string name, string allegiance = "Jandar", int cost = 50,
        string type = "Unique Hero", string cardClass = "Soldier", string species = "Human",
        string set = "Rise of the Valkyrie", bool owned = true, int quantity = 1, int life = 4,
        int figures = 1, string personality = "Valiant", int? renegade = null, bool custom = false)
    {
        using var conn = DatabaseService.GetConnection();
        // The second statement's result is what ExecuteScalar returns: the new row's id, as a
        // 64-bit integer, hence Convert.ToInt32.
        var cmd = new SqliteCommand(@"INSERT INTO cards (name, allegiance, cost, set_name, life, move, range,
            attack, defence, type, class, species, personality, size, owned, quantity, custom,
            figures_per_card, renegade_points, uuid)
            VALUES ($n,$a,$c,$s,$l,5,1,3,4,$t,$cl,$sp,$p,'Medium 5',$o,$q,$cu,$f,$r,$u);
            SELECT last_insert_rowid();", conn);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$a", allegiance);
        cmd.Parameters.AddWithValue("$c", cost);
        cmd.Parameters.AddWithValue("$s", set);
        cmd.Parameters.AddWithValue("$l", life);
        cmd.Parameters.AddWithValue("$t", type);
        cmd.Parameters.AddWithValue("$cl", cardClass);
        cmd.Parameters.AddWithValue("$sp", species);
        cmd.Parameters.AddWithValue("$p", personality);
        cmd.Parameters.AddWithValue("$o", owned ? 1 : 0);
        cmd.Parameters.AddWithValue("$q", quantity);
        cmd.Parameters.AddWithValue("$cu", custom ? 1 : 0);
        cmd.Parameters.AddWithValue("$f", figures);
        // A card without renegade points is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$r", (object?)renegade ?? DBNull.Value);
        // A new uuid per card, so cards with the same name stay distinct.
        cmd.Parameters.AddWithValue("$u", Guid.NewGuid().ToString());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Adds an ability to a card.</summary>
    public static void AddAbility(int cardId, string name, string description, int order = 0)
    {
        using var conn = DatabaseService.GetConnection();
        var cmd = new SqliteCommand(
            "INSERT INTO abilities (card_id, order_num, name, description) VALUES ($c,$o,$n,$d)", conn);
        cmd.Parameters.AddWithValue("$c", cardId);
        cmd.Parameters.AddWithValue("$o", order);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$d", description);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>Finding and clicking controls in headless windows.</summary>
public static class Ui
{
    /// <summary>The first button whose name or text content is <paramref name="nameOrText"/>.</summary>
    public static Avalonia.Controls.Button Button(Avalonia.Visual root, string nameOrText) =>
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(root).OfType<Avalonia.Controls.Button>()
            .First(b => b.Name == nameOrText || b.Content as string == nameOrText);

    /// <summary>
    /// Pending jobs run first, so the button is laid out and bound. They run again afterwards, so
    /// the command's effects and any window it opened are in place.
    /// </summary>
    public static void Click(Avalonia.Controls.Button button)
    {
        // As the automation peer clicks: the Click event, then the bound command (an enabled button only).
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        ((Avalonia.Automation.Provider.IInvokeProvider)Avalonia.Automation.Peers.ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The visible texts of a window, one a line.</summary>
    public static string Texts(Avalonia.Visual root) =>
        string.Join("\n", Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(root)
            .OfType<Avalonia.Controls.TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    /// <summary>Clicks the button <paramref name="nameOrText"/> in the newest window that <paramref name="owner"/> opened.</summary>
    public static void Answer(Avalonia.Controls.Window owner, string nameOrText)
    {
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The newest owned window is the dialog the last action opened.
        Click(Button(owner.OwnedWindows.Last(), nameOrText));
    }
}
