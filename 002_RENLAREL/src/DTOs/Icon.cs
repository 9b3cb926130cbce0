/*
 * Adds a path to the icon on top of the shared icon name fields.
 */
namespace RENLAREL.DTOs
{
    public class Icon : IconBase
    {
        public string IconPath { get; set; }
    }
}
