/*
 * Writes a UTF-8 language file with a byte order mark, mixed CRLF and LF line endings and a
 * repeated key. It then checks that LocalizationManager lists the file under the name taken from
 * it, loads it, and keeps every key.
 */
using System.IO;
using System.Text;
using Toolkit.DeviceManager;
using Xunit;

namespace Toolkit.Tests
{
    /// <summary>
    /// LocalizationManager on a language file written to the working folder before its first use.
    /// </summary>
    public class LocalizationTests
    {
        [Fact]
        public void LanguageFileWithAByteOrderMarkAndARepeatedKeyLoadsWhole()
        {
            File.WriteAllText("lang_Test.ini", "LanguageName=Test\r\nRefresh=R1\nRefresh=R2\nStop=S\n", new UTF8Encoding(true));
            try
            {
                LocalizationManager lm = LocalizationManager.Instance;
                Assert.Contains("Test", lm.GetLanguageList());
                lm.LoadLanguage("Test");
                // Refresh appears twice, and the later value R2 is the one kept.
                Assert.Equal(("R2", "S"), (lm.GetTranslatorText("Refresh"), lm.GetTranslatorText("Stop")));
            }
            finally
            {
                File.Delete("lang_Test.ini");
            }
        }
    }
}
