using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using SqlServerStandIn;
using ValnoNia;
using Xunit;

// One class, so that the tests of the static Log never run in parallel.
public class LogTests
{
    private static readonly TdsServer server = new TdsServer(0);
    private static readonly string appName = Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty;
    private static readonly string nl = Environment.NewLine;

    public LogTests()
    {
        Log.dbConnection = ConnectionString(server.Port);
    }

    private static string ConnectionString(int port) => $"Server=127.0.0.1,{port};Database=Log;User ID=sa;Password=x;Encrypt=false;Connect Timeout=1";

    // The rows that the server stores while action runs.
    private static Row[] Stored(TdsServer target, Action action)
    {
        int before;
        lock (target.Rows)
            before = target.Rows.Count;
        action();
        lock (target.Rows)
            return target.Rows.Skip(before).ToArray();
    }

    // Runs show while a timer, ticking inside each dialog's loop, clicks the button with that text;
    // returns the title and text of every dialog that was shown.
    private static List<(string Title, string Text)> Answering(string button, Action show)
    {
        List<Form> dialogs = new List<Form>();
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Except(dialogs).ToArray())
                {
                    dialogs.Add(dialog);
                    dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                }
            };
            timer.Start();
            show();
        }
        return dialogs.Select(d => (d.Text, (string)d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d))).ToList();
    }

    private static Exception Thrown(string message)
    {
        try
        {
            try
            {
                throw new ArgumentException("binnen");
            }
            catch (Exception inner)
            {
                throw new InvalidOperationException(message, inner);
            }
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    [Fact]
    public void HandleErrorLogOnlyStoresPrefixedMessageTraceAndInnerException()
    {
        Exception ex = Thrown("buiten");
        List<(string, string)> dialogs = null;
        Row row = Assert.Single(Stored(server, () => dialogs = Answering("OK", () => Log.HandleError(ex, Log.PolicyType.LogOnlyPolicy, "Bereken"))));
        Assert.Empty(dialogs);
        Assert.Equal("Fout in functie 'Bereken()': buiten -> " + ex.StackTrace + nl + nl + "binnen" + nl + nl + ex.InnerException.StackTrace, row.Omschrijving);
        Assert.Equal(Environment.MachineName, row.PCnaam);
        Assert.Equal(WindowsIdentity.GetCurrent().Name, row.WindowsGebruiker);
        Assert.InRange(row.DatumTijd, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
    }

    [Fact]
    public void HandleErrorWithoutOrWithNullFunctionNameHasNoPrefix()
    {
        Exception ex = Thrown("buiten");
        Row[] rows = Stored(server, () =>
        {
            Log.HandleError(ex, Log.PolicyType.LogOnlyPolicy);
            Log.HandleError(ex, Log.PolicyType.LogOnlyPolicy, null);
        });
        Assert.Equal(2, rows.Length);
        Assert.All(rows, row => Assert.StartsWith("buiten -> ", row.Omschrijving));
    }

    [Fact]
    public void HandleErrorNotifyShowsErrorDialogThenStoresRow()
    {
        Exception ex = Thrown("buiten");
        List<(string, string)> dialogs = null;
        Row row = Assert.Single(Stored(server, () => dialogs = Answering("OK", () => Log.HandleError(ex, Log.PolicyType.NotifyPolicy, "Bereken"))));
        Assert.Equal((appName + " foutmelding", "buiten" + nl + nl + "binnen"), Assert.Single(dialogs));
        Assert.StartsWith("Fout in functie 'Bereken()': buiten -> ", row.Omschrijving);

        dialogs = Answering("OK", () => Log.HandleError(new Exception("conflict met FK_Order_Klant"), Log.PolicyType.NotifyPolicy));
        Assert.StartsWith("Eén of meerdere bewerkingen konden niet worden voltooid.", Assert.Single(dialogs).Item2);
    }

    [Fact]
    public void LogMessageAndTraceMessageStoreTheirText()
    {
        string longText = "é" + new string('x', 5000);
        Row[] rows = Stored(server, () =>
        {
            Log.LogMessage("bericht");
            Log.TraceMessage(longText);
        });
        Assert.Equal(new[] { "bericht", longText }, rows.Select(row => row.Omschrijving));
    }

    [Fact]
    public void LogMessageWithDialogStoresRowThenShowsIt()
    {
        List<(string, string)> dialogs = null;
        Row row = Assert.Single(Stored(server, () => dialogs = Answering("OK", () => Log.LogMessage("bericht", true))));
        Assert.Equal("bericht", row.Omschrijving);
        Assert.Equal((appName + " melding", "bericht"), Assert.Single(dialogs));
    }

    [Fact]
    public void QuestionsAndWarningReturnTheButtonClicked()
    {
        DialogResult answer = DialogResult.None;
        Assert.Equal((appName + " vraag", "Doorgaan?"), Assert.Single(Answering("Yes", () => answer = Log.AskQuestion("Doorgaan?"))));
        Assert.Equal(DialogResult.Yes, answer);
        Answering("No", () => answer = Log.AskQuestion("Doorgaan?"));
        Assert.Equal(DialogResult.No, answer);
        Answering("Cancel", () => answer = Log.AskQuestionWithYesNoCancel("Opslaan?"));
        Assert.Equal(DialogResult.Cancel, answer);
        Assert.Equal((appName + " informatie", "Let op"), Assert.Single(Answering("OK", () => answer = Log.ShowWarning("Let op"))));
        Assert.Equal(DialogResult.OK, answer);
    }

    [Fact]
    public void DbConnectionSendsRowsToNewestServerAndUnreachableServerThrowsNothing()
    {
        TdsServer second = new TdsServer(0);
        Log.dbConnection = ConnectionString(second.Port);
        Assert.Empty(Stored(server, () => Assert.Single(Stored(second, () => Log.LogMessage("naar de tweede")))));

        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        free.Stop();
        Log.dbConnection = ConnectionString(((IPEndPoint)free.LocalEndpoint).Port);
        Assert.Empty(Stored(server, () => Assert.Empty(Stored(second, () => Log.LogMessage("nergens")))));
    }

    [Fact]
    public void ShrinkLogFileKeepsNewestMegabyteOfLargeLogAndLeavesSmallLogAlone()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        Log.LogFile = Path.Combine(folder, "log.txt");
        string file = Path.Combine(folder, appName + "_messages.txt");
        Log.ShrinkLogFile();
        Assert.False(File.Exists(file));

        File.WriteAllText(file, string.Concat(Enumerable.Range(0, 200000).Select(i => "regel " + i + nl)));
        Log.ShrinkLogFile();
        string kept = File.ReadAllText(file);
        Assert.Equal(1048576, kept.Length);
        Assert.EndsWith(nl + "regel 199999" + nl, kept);
        Assert.DoesNotContain("regel 0" + nl, kept);

        File.WriteAllText(file, "regel 1" + nl + nl);
        Log.ShrinkLogFile();
        Assert.Equal("regel 1" + nl + nl, File.ReadAllText(file));
    }
}
