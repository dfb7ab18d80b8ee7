// Stand-in for ZdfFlatUI's Notifiaction window (the ZdfFlatUI control library is not served by
// any registry here); the program only creates one with an Owner and closes it.
using System.Windows;

namespace ZdfFlatUI
{
    /// <summary>
    /// A plain notification window.
    /// </summary>
    public class Notifiaction : Window
    {
    }
}
