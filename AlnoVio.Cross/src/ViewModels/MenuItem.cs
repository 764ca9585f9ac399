/*
 * Data holder for one navigation menu entry. AuthRequired is true for every entry NavMenuViewModel
 * builds except Account and Help.
 */
namespace AlnoVio.Cross.ViewModels
{
    public class MenuItem
    {
        public PageType PageType { get; set; }
        public string Name { get; set; }
        public string IconKey { get; set; }
        public bool AuthRequired { get; set; }

        public MenuItem(PageType pageType, string name, string icon, bool authRequired = false)
        {
            AuthRequired = authRequired;
            this.PageType = pageType;
            IconKey = icon;
            Name = name;
        }
    }
}
