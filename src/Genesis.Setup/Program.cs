using System;
using System.Windows;

namespace Genesis.Setup;

public static class Program
{
    /// <summary>
    /// An embedded tool package makes this the customer installer; otherwise a tool package and a
    /// Studio package given together open the same installer window, and anything else opens
    /// package maintenance with the optional package selected.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Window window = typeof(Program).Assembly.GetManifestResourceInfo("Genesis.CustomerPackage") is not null
            ? new CustomerSetupWindow()
            : args.Length == 2
                ? new CustomerSetupWindow(args[0], args[1])
                : new SetupWindow(args.Length == 1 ? args[0] : null);
        new Application().Run(window);
    }
}
