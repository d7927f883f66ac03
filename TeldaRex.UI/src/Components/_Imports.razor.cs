/*
 * Declares an empty class whose Execute method does nothing.
 */
namespace TeldaRex.App.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
