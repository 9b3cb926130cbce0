namespace RENLAREL.Models.Emails;

/// <summary>
/// What created an email.
/// </summary>
public enum EmailSources
{
    Pipeline
}
