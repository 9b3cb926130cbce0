/*
 * Shared name, name-with-extension and extension fields used by both icon DTOs.
 */
namespace RENLAREL.DTOs;

#pragma warning disable CS1591
public class IconBase
{
    public string IconName { get; set; }

    public string IconNameWithExtension { get; set; }

    public string FileExtension { get; set; }
}
