/*
 * Process entry point that starts UIKit with AppDelegate as the application delegate.
 */
using UIKit;

namespace TeldaRex.App;

public class Program
{
    static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
