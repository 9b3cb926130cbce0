/*
 * Pairs a validity flag with the error message to report.
 */
namespace RENLAREL.Validators
{
    public class ValidationState
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
    }
}
