/*
 * The roles a server can hold, and the callback that receives a changed role.
 */
namespace LeaderElectionLibrary
{
    public enum Role
    {
        UnSpecified,
        Leader,
        Follower
    }
    public interface IElectionChangedNotify
    {
        void Notify(Role newRole);
    }
}
