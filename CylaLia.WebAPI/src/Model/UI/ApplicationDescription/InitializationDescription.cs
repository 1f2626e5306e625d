/*
 * The start screen's initialization data: the icons it loads.
 */
namespace CylaLia.WebAPI.Model.UI.ApplicationDescription
{
    public class InitializationDescription
    {
        public ImageDescription[] Images { get; set; }
    }
}
