/*
 * Wraps a username; GetDuplicateWindowsUsernames returns its results as these.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record DuplicateUsername(string Username);
