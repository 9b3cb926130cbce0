using RENLAREL.Models;

namespace RENLAREL.Services
{
    /// <summary>
    /// Decides which actions are offered in an <see cref="ActionContext"/>.
    /// </summary>
    public interface IActionFilterService
    {
        /// <summary>
        /// Whether the condition of <paramref name="action"/> holds in <paramref name="actionContext"/>.
        /// </summary>
        bool CheckActionFilter(Models.Action action, ActionContext actionContext);

        /// <summary>
        /// The active, valid actions that the user's rights allow and whose condition holds.
        /// </summary>
        IReadOnlyCollection<Models.Action> FilterActions(ActionContext actionContext, IEnumerable<Models.Action> actions, bool hasClusterWriteRights, bool hasObjectWriteRights);
    }
}
