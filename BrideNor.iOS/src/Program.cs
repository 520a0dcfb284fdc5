/*
 * Hands the launch arguments, unchanged, to RootStartUp.Run to start everything.
 */
using BrideNor.Host;

namespace BrideNor.iOS;

public class Program
{
    // This is the main entry point of the application.
    static void Main(string[] args)
    {
        RootStartUp.Run(args);
    }
}
