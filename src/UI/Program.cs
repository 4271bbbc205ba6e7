using FastOCR.Layout;
using FastOCR.Updates;

namespace FastOCR.UI;

/// <summary>The start: the layout helper when asked for, else one instance per user, then the WPF application.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The export starts this same program as its layout helper; it talks over the console streams.
        if (args.Length > 0 && args[0] == LayoutWorker.Flag)
        {
            return LayoutWorker.Run(args[1..], Console.OpenStandardInput(), Console.OpenStandardOutput(),
                Console.OpenStandardError());
        }
        using var mutex = new Mutex(true, AppMutex.Name, out var createdNew);
        if (!createdNew)
            return 0;
        return new App().Run();
    }
}
