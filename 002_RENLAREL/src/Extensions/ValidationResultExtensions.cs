using FluentValidation.Results;

namespace RENLAREL.Extensions
{
    /// <summary>
    /// <see cref="ValidationResultExtensions"/> is a extension class for <see cref="ValidationResult"/> objects.
    /// It provides methods for working with validation results, such as getting the full message from the validation result.
    /// </summary>
    public static class ValidationResultExtensions
    {
        /// <summary>
        /// Gets the full message from the validation result. 
        /// </summary>
        /// <param name="validationResult">The ValidationResult</param>
        public static string GetFullMessage(this ValidationResult validationResult)
        {
            // Messages are joined with '~', split back apart, and stripped of duplicates before
            // being joined with newlines. Two rules reporting the same text show it only once.
            return validationResult.ToString("~")
            .Split("~")
            .Distinct()
            .Aggregate((acc, next) => $"{acc}\n{next}");
        }
    }
}
