/*
 * Empty type marked for PropertyChanged weaving; it declares no members.
 */
using PropertyChanged;

namespace DALTANO.Bean
{
    [AddINotifyPropertyChangedInterface]
    public class DownloadOperation
    {
    }
}
