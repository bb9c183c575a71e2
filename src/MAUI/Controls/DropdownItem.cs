/*
 * A plain drop-down entry holding a name and a flag string.
 */
namespace MAUI.Controls
{
    public class DropdownItem
    {
        public string Name { get; set; }
        public string Flag { get; set; }
    }
}
