/*
 * Delegates the HTTP success status check to the shared helper.
 */
using RENLAREL.Helpers;

namespace RENLAREL.Services;
public class ResponseService : IResponseService
{
    public bool IsSuccessStatusCode(int statusCode)
    {
        return HttpStatusCodeHelper.IsSuccessStatusCode(statusCode);
    }
}
