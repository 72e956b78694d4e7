/*
 * Declares an empty update-manager contract and a memberless class implementing it.
 */
namespace Dramerio.Core.Services;

public interface IUpdateManager
{
}

public class UpdateManager : IUpdateManager
{
}
