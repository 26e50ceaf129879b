/*
 * Example: a Windows Forms program that calls each job of ValnoNia.Log once, logging to the
 * SQL Server that its first argument names.
 */
using System;
using ValnoNia;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Log.dbConnection = args[0];
        Log.LogMessage("Voorbeeld gestart");
        Log.TraceMessage("Trace van het voorbeeld");
        Console.WriteLine("AskQuestion: " + Log.AskQuestion("Doorgaan?"));
        Console.WriteLine("AskQuestionWithYesNoCancel: " + Log.AskQuestionWithYesNoCancel("Wijzigingen opslaan?"));
        Console.WriteLine("ShowWarning: " + Log.ShowWarning("Let op: dit is een waarschuwing."));
        try
        {
            throw new InvalidOperationException("Opslaan mislukt", new ArgumentException("Ongeldige waarde"));
        }
        catch (Exception ex)
        {
            Log.HandleError(ex, Log.PolicyType.NotifyPolicy, "Main");
        }
        try
        {
            throw new Exception("The DELETE statement conflicted with the REFERENCE constraint \"FK_Order_Klant\".");
        }
        catch (Exception ex)
        {
            Log.HandleError(ex, Log.PolicyType.NotifyPolicy);
        }
        Log.LogMessage("Voorbeeld klaar", true);
        Log.ShrinkLogFile();
    }
}
