/*
 * Defines an empty Stylet screen with no state or behavior beyond what Screen supplies.
 */
using Stylet;

namespace DALTANO.Pages
{
    public class ShellViewModel : Screen
    {
        public ShellViewModel()
        {
        }
    }
}
