namespace RENLAREL.Models.Users;

/// <summary>
/// A user comment to store.
/// </summary>
public class CommentUserModel
{
    public string CommentUser { get; set; }
}
