/*
 * Row model for one customer, holding the user and the admin-panel flag that the cell passes on
 * for desktop navigation.
 */
using App;

namespace CustomersListScroller
{
    public class Data
    {
        public User customer;

        public bool openedFromAdminPanel;
        
        public Data(User customer, bool openedFromAdminPanel = false)
        {
            this.customer = customer;
            this.openedFromAdminPanel = openedFromAdminPanel;
        }
    }
}
