using Lornevex.Library.Interface;
using System.IO;
using System.Security.Cryptography;
using Lornevex.Library.Utility;
using Lornevex.Library.Logging;

namespace Lornevex.Library.Main
{
    /// <summary>
    /// Helper class used to compute hashes when creating dblock containers. Currently returns SHA 256 only.
    /// </summary>
    static class VolumeHashFactory
    {
        /// <summary>
        /// Create a HashAlgorythm for hashing of dblock containers.
        /// </summary>
        /// <returns>The hasher.</returns>
        public static HashAlgorithm CreateHasher()
        {
            // A new instance is returned on each call; HashAlgorithm keeps internal state and is
            // IDisposable, so each caller must dispose its own and not share it across threads.
            return SHA256.Create();
        }
    }
}
