namespace RENLAREL.IdentityServer.Controllers.Home
{
    /// <summary>
    /// The error shown on the sign-in service's error page.
    /// </summary>
    public class ErrorViewModel
    {
        public ErrorViewModel(string error)
        {
            this.Error = error;
        }

        public string Error { get; set; }
    }
}
