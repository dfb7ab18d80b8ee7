/*
 * An empty Stylet screen that adds no state or behaviour to its base.
 */
namespace DALTANO.Views
{
    public class CalibrateViewModel: Stylet.Screen
    {
        public CalibrateViewModel()
        {
            
        }        
    }
}
