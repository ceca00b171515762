/*
 * Declares an empty public class with no members or state.
 */
namespace JaldeMex.ValraRio.Controls
{
    public class WindowClosingEvent
    {
    }
}
