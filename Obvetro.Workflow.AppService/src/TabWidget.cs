/*
 * Describes one widget placed on a tab. It is a Widget in its own right and also holds the placed
 * Widget, the tab and widget ids, a client id, preferences, a position string and a settings
 * value. TabService fills these fields in from TAB_XREF rows.
 */
namespace Obvetro.Workflow.AppService
{
    public class TabWidget : Widget
    {
        // It inherits from Widget
        private int _widgetsettings;

        public string TabSID { get; set; }
        public string WidgetSID { get; set; }
        public Widget Widget { get; set; }
        public string ClientID { get; set; }
        public string Preferences { get; set; }
        public string Position { get; set; }
        public int WidgetSettings { 
            get { return _widgetsettings; }
            set { _widgetsettings = value; }
        }
        
        public TabWidget(Token t)
        {
            _token = t;
        }
        public TabWidget()
        {
        }
    }
    
}
