/*
 * Validates the install and program-data folders chosen for installation, plus the user's consent
 * to delete a previous folder. Both paths must be rooted, free of invalid path characters and
 * accepted by Path.GetFullPath. A separate rule attached to InstallPath rejects the two paths
 * being the same text ignoring case, and reports that failure on both fields. Messages come from a
 * localized resource loaded in the constructor.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using System;
using System.IO;
using System.Security;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class InstallPathValidation : AbstractValidator<InstallPathViewModel>, IValidate, IDisposable
    {
        private Resource r;

        public InstallPathValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("InstallPathValidation");
            // The consent flag must be true for validation to pass.
            RuleFor(x => x.AgreedToDeletePreviousFolder).Must(x => x).WithMessage(r.NotAgreedMessage);
            RuleFor(x => x.InstallPath).Must(x => IsValidPath(x)).WithMessage(r.InstallPathInvalidMessage);
            RuleFor(x => x.ProgramDataPath).Must(x => IsValidPath(x)).WithMessage(r.ProgramDataPathInvalidMessage);
            RuleFor(x => x.InstallPath).Custom(InstallPathAndProgramDataPathAreTheSame);
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((InstallPathViewModel)data);
        }

        public void Dispose()
        {
            r = null;
        }

        public static bool IsValidPath(string path)
        {
            return TryGetFullPath(path, out string pathResult);
        }

        public static bool TryGetFullPath(string path, out string result)
        {
            result = string.Empty;
            // The cheap checks run first. Null or blank input, invalid characters, or a relative
            // path such as "App\bin" return false without calling GetFullPath.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) != -1 || !Path.IsPathRooted(path))
            {
                return false;
            }

            bool status = false;
            try
            {
                // Any of the caught exceptions leaves status false and result empty, so callers
                // get false rather than an exception.
                result = Path.GetFullPath(path);
                status = true;
            }
            catch (ArgumentException) { }
            catch (SecurityException) { }
            catch (NotSupportedException) { }
            catch (PathTooLongException) { }

            return status;
        }

        private void InstallPathAndProgramDataPathAreTheSame(string instPath, ValidationContext<InstallPathViewModel> context)
        {
            InstallPathViewModel model = context.InstanceToValidate;
            string installPath = model.InstallPath;
            string programDataPath = model.ProgramDataPath;
            // The strings are compared as typed, ignoring only case. So "C:\App" and "c:\app"
            // match, while "C:\App\" and "C:\App" do not.
            if (!string.IsNullOrEmpty(installPath) && !string.IsNullOrEmpty(programDataPath) && (installPath.Equals(programDataPath, StringComparison.OrdinalIgnoreCase)))
            {
                // Two failures are added so that both bound fields show the message.
                context.AddFailure("InstallPath", r.InstallPathAndProgramDataPathAreTheSameMessage);
                context.AddFailure("ProgramDataPath", r.InstallPathAndProgramDataPathAreTheSameMessage);
            }
        }

        public class Resource
        {
            public string InstallPathInvalidMessage { get; set; }
            public string ProgramDataPathInvalidMessage { get; set; }
            public string InstallPathAndProgramDataPathAreTheSameMessage { get; set; }
            public string NotAgreedMessage { get; set; }
        }
    }
}
