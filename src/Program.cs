/*
 * Runs a WPF application whose window is CloudWindow, given the command-line arguments.
 */
namespace GalraLio;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) => new System.Windows.Application().Run(new CloudWindow(args));
}
