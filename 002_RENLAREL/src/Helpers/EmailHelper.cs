using System.Text.RegularExpressions;

namespace RENLAREL.Helpers;

public static class EmailHelper
{
    public static bool IsValidEmail(string email)
    {
        Regex regex = new Regex(@"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$");
        return regex.IsMatch(email);
    }
}
