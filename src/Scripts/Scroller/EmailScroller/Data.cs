/*
 * Row model holding an email string, empty by default, and a cell view.
 */
namespace EmailScroller
{
    public class Data
    {
        public CellView CellView;
        public string Email = "";
    }
}
