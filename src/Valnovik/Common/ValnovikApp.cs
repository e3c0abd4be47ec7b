namespace Valnovik.Common;

/// <summary>Runs a product's main window.</summary>
public static class ValnovikApp
{
    /// <summary>Turns visual styles on and runs the main window until it closes; returns the exit code.</summary>
    public static int Run(ProductInfo product, string[] args, Func<Form> createMainForm)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(createMainForm());
        return 0;
    }
}
