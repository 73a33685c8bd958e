/*
 * Declares permission and poll kinds, plus an interface that reports sign-in state and the current
 * identity.
 */
namespace TorreTor.Social
{
    public enum DomainPermission { Build, PublishWorld, Moderate }

    public interface IAuthenticationProvider
    {
        bool IsAuthenticated { get; }
        ApplicationIdentity CurrentIdentity { get; }
    }

    public enum PollType { MultipleChoice, YesNo, Rating }
}
