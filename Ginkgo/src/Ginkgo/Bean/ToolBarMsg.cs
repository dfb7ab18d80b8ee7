/*
 * Toolbar command message: which menu item was clicked, on which toolbar, with an optional
 * argument.
 */
namespace Ginkgo.Bean
{
    public class ToolBarMsg
    {
        public string ControlID { get; set; }
        public MenuID menu { get; set; }
        public string arg { get; set; }
    }
}
