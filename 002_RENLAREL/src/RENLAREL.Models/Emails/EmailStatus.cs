namespace RENLAREL.Models.Emails;

/// <summary>
/// Sending state of an email.
/// </summary>
public enum EmailStatus
{
    Pending,
    Sent
}
