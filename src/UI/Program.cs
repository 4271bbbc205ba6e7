using FastOCR.Updates;

namespace FastOCR.UI;

/// <summary>The start: one instance per user, then the WPF application.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        using var mutex = new Mutex(true, AppMutex.Name, out var createdNew);
        if (!createdNew)
            return 0;
        return new App().Run();
    }
}
