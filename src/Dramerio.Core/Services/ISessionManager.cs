/*
 * Declares an empty session-manager contract and a memberless class implementing it.
 */
namespace Dramerio.Core.Services;

public interface ISessionManager
{
}

public class SessionManager : ISessionManager
{
}
