/*
 * Validates the application and service names entered for installation with FluentValidation
 * rules. The service name must start with a letter and continue with letters, digits, underscores
 * or hyphens. It must be 3 to 64 characters long and must not match, ignoring case, any Windows
 * service installed when the validator was built. Messages come from a localized resource loaded
 * once in the constructor, and GenericValidate lets callers pass an untyped object.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class ApplicationNameValidation : AbstractValidator<ApplicationNameViewModel>, IValidate, IDisposable
    {
        private Resource r;
        private readonly List<string> services;
        private readonly Regex serviceNameRegEx;

        public ApplicationNameValidation(II18n i18n)
        {
            serviceNameRegEx = new Regex("^[a-zA-Z][a-zA-Z0-9_-]+$", RegexOptions.Compiled | RegexOptions.Singleline);
            // This is a snapshot of existing service names in lower case, so services installed
            // after construction are not seen by IsNotTaken.
            services = System.ServiceProcess.ServiceController.GetServices().Select(x => x.ServiceName.ToLower()).ToList();
            r = i18n.GetDeserializeJson<Resource>("ApplicationNameValidation");

            RuleFor(x => x.ApplicationName).NotEmpty().WithMessage(r.ApplicationNameNotEmptyMessage);
            // Each check in the chain can add its own message. For example, "a1" passes the
            // pattern but fails the 3-64 length rule.
            RuleFor(x => x.ServiceName).NotEmpty().WithMessage(r.ServiceNameNotEmptyMessage).Must(BeValidServiceName).WithMessage(r.ServiceNameNotValidMessage).Length(3, 64).WithMessage(r.ServiceNameLengthNotValidMessage).Must(IsNotTaken).WithMessage(r.ServiceNameTakenMessage);
        }

        private bool BeValidServiceName(string serviceName)
        {
            return serviceNameRegEx.IsMatch(serviceName);
        }

        private bool IsNotTaken(string serviceName)
        {
            string serviceNameLower = serviceName.ToLower();
            // Returns true only when no installed name equals the lower-cased input. For example,
            // "MyService" is taken if "myservice" exists.
            return services.All(sv => !sv.Equals(serviceNameLower));
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((ApplicationNameViewModel)data);
        }

        public void Dispose()
        {
            r = null;
            if (services != null)
                services.Clear();
        }

        public class Resource
        {
            public string ApplicationNameNotEmptyMessage { get; set; }
            public string ServiceNameNotEmptyMessage { get; set; }
            public string ServiceNameNotValidMessage { get; set; }
            public string ServiceNameLengthNotValidMessage { get; set; }
            public string ServiceNameTakenMessage { get; set; }
        }
    }
}
