/*
 * Value records for directory domains, groups and users; each group holds its member users as a
 * read-only list.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public record ActiveDirectoryDomain(string Name);

    public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);

    public record ActiveDirectoryUser(string Sid, string Name, string Username);
}
