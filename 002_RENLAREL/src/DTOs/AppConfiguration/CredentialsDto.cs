/*
 * Carries an optional user name and password, both nullable strings.
 */
namespace RENLAREL.DTOs.AppConfiguration;

#pragma warning disable CS1591
public class CredentialsDto
{
    public string? UserName { get; set; }
    public string? Password { get; set; }
}
