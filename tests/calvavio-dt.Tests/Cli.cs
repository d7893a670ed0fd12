// Test helper: runs the program as its command line does and captures what it prints.
namespace CalvavioDt.Tests;

/// <summary>
/// Runs Program.Main in-process; Console is process-wide, so output is captured by swapping its
/// writers.
/// </summary>
static class Cli
{
    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        TextWriter o = Console.Out, e = Console.Error;
        var so = new StringWriter(); var se = new StringWriter();
        Console.SetOut(so); Console.SetError(se);
        // The finally restores the original writers even when Main throws, so later tests still
        // print normally.
        try { return (Program.Main(args), so.ToString(), se.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }
}
