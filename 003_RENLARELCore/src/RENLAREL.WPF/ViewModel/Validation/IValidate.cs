using FluentValidation.Results;

namespace RENLAREL.WPF.ViewModel.Validation
{
    /// <summary>
    /// A validator that checks a view model given as object.
    /// </summary>
    public interface IValidate
    {
        /// <summary>
        /// Validates the view model.
        /// </summary>
        /// <param name="data">The view model.</param>
        ValidationResult GenericValidate(object data);
    }
}
