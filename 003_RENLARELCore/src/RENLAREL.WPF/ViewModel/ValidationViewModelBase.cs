/*
 * Adds IDataErrorInfo validation to view models by running a subclass-supplied IValidate on the
 * whole instance and keeping IsValid in step with the result. Both the per-property indexer and
 * Error call Validate, which also raises change notifications so bindings of other failing
 * properties refresh.
 */
using FluentValidation.Results;
using RENLAREL.WPF.ViewModel.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RENLAREL.WPF.ViewModel
{
    public class ValidationViewModelBase : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Nesting depth of Validate. Notifications are raised only at depth one, so a Validate
        /// call triggered while notifying does not notify again.
        /// </summary>
        private int onValidateExecCount = 0;

        private bool isValid = false;

        /// <summary>
        /// Properties the previous outermost call reported invalid; they are notified again so
        /// fields that became valid clear their errors.
        /// </summary>
        private HashSet<string> lastInvalidProperties = new HashSet<string>();

        protected IValidate Validator { get; set; } = null;

        public string this[string columnName] => Validate(columnName);

        public string Error => Validate();

        public bool IsValid
        {
            get { return isValid; }
            set 
            {
                isValid = value;
                OnPropertyChanged(nameof(IsValid));
            }
        }

        /// <summary>
        /// Runs the whole validator even for one property. With a name, it returns only that
        /// property's messages and collects the names of other failing properties; without one, it
        /// returns all messages joined by newlines. Example: checking Port while only Hostname
        /// fails returns an empty string, but IsValid becomes false and Hostname is notified.
        /// </summary>
        protected string Validate(string propertyName = "")
        {
            string result = string.Empty;

            HashSet<string> invalidProperties = new HashSet<string>();
            if (Validator is not null)
            {
                bool isSinglePropValidation = !string.IsNullOrEmpty(propertyName);
                
                ValidationResult validationResult = Validator.GenericValidate(this);
                if (!validationResult.IsValid)
                {
                    List<string> errorMessages = new List<string>();
                    foreach (ValidationFailure error in validationResult.Errors)
                    {
                        if (isSinglePropValidation)
                        {
                            if (error.PropertyName.Equals(propertyName))
                                errorMessages.Add(error.ErrorMessage);
                            else
                                invalidProperties.Add(error.PropertyName);
                        }
                        else
                            errorMessages.Add(error.ErrorMessage);
                    }
                    result = String.Join(Environment.NewLine, errorMessages);
                }
            }

            bool isValid = String.IsNullOrEmpty(result) && invalidProperties.Count == 0;
            if (isValid != IsValid)
                IsValid = isValid;

            onValidateExecCount++;
            if(onValidateExecCount == 1)
            {
                foreach (string invalidProperty in invalidProperties)
                    OnPropertyChanged(invalidProperty);

                foreach (string invalidProperty in lastInvalidProperties)
                    OnPropertyChanged(invalidProperty);

                // Replaced even when empty, as after a call without a property name.
                lastInvalidProperties = invalidProperties;

                OnPropertyChanged(nameof(Error));
            }
            onValidateExecCount--;

            return result;
        }

        public override void Dispose()
        {
            (Validator as IDisposable)?.Dispose();
            Validator = null;

            base.Dispose();
        }
    }
}
