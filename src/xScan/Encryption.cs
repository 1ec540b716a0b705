using System;

namespace xScan
{
    /// <summary>
    /// The DeveloperId resource is kept encrypted and this build holds no decoder for it. With the
    /// resource empty this is not reached and the developer header goes out empty.
    /// </summary>
    static class Encryption
    {
        public static string DecryptGeneralString(string encrypted, byte[] key)
        {
            throw new NotSupportedException();
        }
    }
}
