/*
 * Exposes counts and enumerations of the gentlemen and jerk buddy lists.
 */
using System.Collections.Generic;

namespace MagickaServer.Client.Interfaces
{
    public interface IBuddyProvider
    {
        int GentlemenCount { get; }
        int JerkCount { get; }

        IEnumerable<Interfaces.IBuddy> GetAllGentlemens();
        IEnumerable<Interfaces.IBuddy> GetAllJerks();
    }
}
