/*
 * Checks a file import step's settings, with the required fields depending on where the files come
 * from. A local file system source needs a folder path, plus an archive folder path when processed
 * files are archived. Otherwise, when Azure connection details are present, the data source must
 * appear in the payload, and the access key, account name and either a container or a share name
 * must be set. Table name and file name are required in every case.
 */
using FluentValidation;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class FileImportStepDetailsValidator : AbstractValidator<FileImportStepDetails>
{
    public FileImportStepDetailsValidator(ValidationPayload payload)
    {
        this.RuleFor(details => details.FolderPath).NotEmpty().When(details => details.IsLocalFileSystem);
        // When IsLocalFileSystem is false and AzureStorageConnectionDetails is null, none of the
        // Azure rules run, so the data source ID is not checked at all.
        this.RuleFor(details => details.DataSourceID).NotEmpty().Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId)).When(details => !details.IsLocalFileSystem && details.AzureStorageConnectionDetails != null).WithName("Data Source");
        this.RuleFor(details => details.AzureStorageConnectionDetails.AccessKey).NotEmpty().When(details => !details.IsLocalFileSystem && details.AzureStorageConnectionDetails != null).WithName("Azure Storage Access Key");
        this.RuleFor(details => details.AzureStorageConnectionDetails.StorageAccountName).NotEmpty().When(details => !details.IsLocalFileSystem && details.AzureStorageConnectionDetails != null).WithName("Storage Account Name");
        this.RuleFor(details => details.AzureStorageConnectionDetails.ContainerName).NotEmpty().When(details => !details.IsLocalFileSystem && details.AzureStorageConnectionDetails != null && details.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage");
        this.RuleFor(details => details.AzureStorageConnectionDetails.ShareName).NotEmpty().When(details => !details.IsLocalFileSystem && details.AzureStorageConnectionDetails != null && details.AzureStorageConnectionDetails.AzureStorageType == "FileStorage");
        this.RuleFor(details => details.TableName).NotEmpty().WithName("Target table name");
        this.RuleFor(details => details.FileName).NotEmpty().WithName("File name");
        // Accepts a name without < > : " / | that ends in an asterisk or in a dot and extension:
        // "orders.csv" and "orders*" match, but "orders" fails.
        string str1 = @"^[^<>:""/|]*(?i)((\*)|(\.[^<>:""/|]+)){1}$";
        string str2 = "File name";
        // The guard skips the pattern for an empty name, so that case reports only the NotEmpty
        // failure above.
        this.RuleFor(details => details.FileName).Matches(str1).When(details => !string.IsNullOrEmpty(details.FileName)).WithName(str2);
        this.RuleFor(details => details.ArchiveFolderPath).NotEmpty().When(details => details.IsLocalFileSystem && details.ArchiveProcessedFiles).WithName("Archive folder path");
    }
}
