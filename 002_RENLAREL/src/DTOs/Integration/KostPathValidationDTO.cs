/*
 * Carries a validation result string and an optional error message.
 */
namespace RENLAREL.DTOs.Integration
{
    #pragma warning disable CS1591

    public class KostPathValidationDTO
    {
        public string? Result { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
