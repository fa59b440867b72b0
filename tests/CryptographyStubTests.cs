/*
 * Checks that a system key generated through CommonFuncs survives being exported to a temporary
 * file. The file must pass validation and read back as the same key, and a second generated key
 * must differ.
 */
using System.IO;
using Xunit;

namespace Installer.Tests
{
    // The system key job through CommonFuncs, which calls the Security.Cryptography stand-in by name.
    public class CryptographyStubTests
    {
        [Fact]
        public void GeneratedKeyIsExportedValidatedAndReadBack()
        {
            string key = CommonFuncs.GenerateSystemKey();
            // GetTempFileName creates the file, so the finally block deletes it even if an
            // assertion fails.
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(CommonFuncs.ExportKeyToFile(key, file));
                Assert.True(CommonFuncs.KeyFileIsValid(file));
                Assert.Equal(key, CommonFuncs.ExtractSystemKeyFromFile(file));
                Assert.NotEqual(key, CommonFuncs.GenerateSystemKey());
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
