/*
 * Placeholder entry titled Disconnected; choosing it as second pump clears it.
 */
namespace I2CEvalKit2.viewmodel
{
    public class PlotDisconnected : AdvancedControlViewModel
    {
        public PlotDisconnected() 
        {
            TabName = "Disconnected";
        }
    }
}
