/*
 * Tests the helper library directly: the logger's file format and level filter, the registry
 * helpers and how they record errors, reading unauthenticated signature attributes, and matching a
 * file's signing subject. The class inherits InstallerTestBase only for its temporary WorkDir, the
 * test data paths and the registry cleanup in Dispose, which removes the keys created here.
 */
using CertUtil;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.RegUtils;
using CSharpUtils.SignatureUtils;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace InstallerCustomActions.Tests
{
    /// <summary>
    /// The helper library's calls.
    /// </summary>
    public class LibraryTests : InstallerTestBase
    {
        [Fact]
        public void Logger_WritesTheHeaderAndFormattedLines()
        {
            var logger = new Logger();
            logger.SetFileName("unit", WorkDir);
            // Six calls at six levels, but only five entries are expected below: the Debug line is
            // not written.
            logger.Trace("t");
            logger.Debug("d");
            logger.Info("i");
            logger.Warning("w");
            logger.Error("e");
            logger.Fatal("f");

            string[] lines = File.ReadAllLines(Path.Combine(WorkDir, "unit.log"));
            Assert.EndsWith("unit.log is created.", lines[0]);
            Assert.Contains(lines, line => line.Contains("Application: InstallerCustomActions"));
            // Keeps only entry lines, which start with a number, a date and a time; this drops the
            // header lines.
            string[] entries = lines.Where(line => Regex.IsMatch(line, @"^\d+ \d\d/\d\d/\d{4} \d\d:\d\d:\d\d:\d{4} \[")).ToArray();
            // WARNING has no tab after its bracket. {0} stands for the calling method's name,
            // followed by '@' and a number.
            string[] expected = { @"\[TRACE\]\t\[{0}@\d+\] t$", @"\[INFO\]\t\[{0}@\d+\] i$", @"\[WARNING\]\[{0}@\d+\] w$", @"\[ERROR\]\t\[{0}@\d+\] e$", @"\[FATAL\]\t\[{0}@\d+\] f$" };
            Assert.Equal(expected.Length, entries.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Matches(string.Format(expected[i], nameof(Logger_WritesTheHeaderAndFormattedLines)), entries[i]);
            }

            // A second logger on the same file with false as the third argument starts the file
            // afresh, so the earlier info entry is gone.
            new Logger().SetFileName("unit", WorkDir, false);
            Assert.DoesNotContain(File.ReadAllLines(Path.Combine(WorkDir, "unit.log")), line => line.EndsWith("] i"));
        }

        [Fact]
        public void RegUtils_WriteReadDelete_AndRecordFailures()
        {
            const string parent = @"SOFTWARE\EvdezaAssist";
            const string path = AllUsersKey;
            // Relies on the previous test's Dispose having removed this path.
            Assert.False(CRegUtils.RegCheckPathExists(HKMODE.HKLM, path));
            // Writing a value fails while the key path is missing; the intermediate keys are not
            // created.
            Assert.False(CRegUtils.RegCreateKey(HKMODE.HKLM, path, "WebServer", "https://ws.test"));
            LocalMachine.CreateSubKey(parent).Dispose();
            Assert.True(CRegUtils.RegCreateFolder(HKMODE.HKLM, parent, "Quicksupport"));
            Assert.True(CRegUtils.RegCreateKey(HKMODE.HKLM, path, "WebServer", "https://ws.test"));
            Assert.True(CRegUtils.RegCreateDwordKey(HKMODE.HKLM, path, "Count", 5));
            Assert.Equal("https://ws.test", CRegUtils.RegReadKey(HKMODE.HKLM, path, "WebServer"));
            // Passing true reads the DWORD and returns it as text, so 5 becomes "5".
            Assert.Equal("5", CRegUtils.RegReadKey(HKMODE.HKLM, path, "Count", true));
            Assert.True(CRegUtils.RegCheckKeyExists(HKMODE.HKLM, path, "WebServer"));
            Assert.True(CRegUtils.RegDelKey(HKMODE.HKLM, path, "WebServer"));
            Assert.False(CRegUtils.RegCheckKeyExists(HKMODE.HKLM, path, "WebServer"));

            CErrorHandler error = CErrorHandler.GetErrorCodeHandlerInstance();
            // Resets the shared error to SUCCESS, so the checks below reflect only the failing
            // delete.
            error.setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.SUCCESS, "", "", 0);
            // Deleting a value that is already gone returns false and records WIN_ERROR with code
            // -1.
            Assert.False(CRegUtils.RegDelKey(HKMODE.HKLM, path, "WebServer"));
            Assert.Equal(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, error.GetErrorType());
            Assert.Equal(-1, error.GetErrorCode());

            Assert.True(CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, path));
            Assert.False(CRegUtils.RegCheckPathExists(HKMODE.HKLM, path));
        }

        [Theory]
        [InlineData("signed.msi")]
        [InlineData("signed.exe")]
        public void GetUnauthenticatedAttributes_ReadsTheSignersAttribute(string file)
        {
            // Both the MSI and the EXE test file must carry exactly one unauthenticated attribute
            // with exactly one value.
            UnauthAttribute attribute = Assert.Single(DigitalSignCertUtil.GetUnauthenticatedAttributes(TestData(file)));
            Assert.Equal("1.3.6.1.4.1.99999.1", attribute.Oid);
            UnauthAttributeValue value = Assert.Single(attribute.Values);
            Assert.StartsWith("...ZA_DETAILS:{\"QuickSupportToken\":\"cert-token-42\"", value.ToUtf8String());
            Assert.StartsWith("04 81 82 5a 41 5f", value.ToHexString());
        }

        [Fact]
        public void GetUnauthenticatedAttributes_RefusesAnUnsignedFile()
        {
            // The library assembly is unsigned, so reading its attributes throws CertUtilError
            // rather than returning an empty list.
            var error = Assert.Throws<CertUtilError>(() => DigitalSignCertUtil.GetUnauthenticatedAttributes(typeof(Logger).Assembly.Location));
            // The code does not fit a signed int, so it needs an unchecked cast. The message
            // carries the same code in lowercase hex.
            Assert.Equal(unchecked((int)0x800B0100), error.ErrorCode);
            Assert.Contains("0x800b0100", error.Message);
        }

        [Fact]
        public void IsSignatureMatch_AcceptsOnlyTheProductsSubject()
        {
            Assert.True(SignatureUtils.IsSignatureMatch(TestData("signed.exe")));
            // A valid signature from a different subject is rejected. An unsigned file also gives
            // false here rather than throwing.
            Assert.False(SignatureUtils.IsSignatureMatch(TestData("other-signed.exe")));
            Assert.False(SignatureUtils.IsSignatureMatch(typeof(Logger).Assembly.Location));
        }
    }
}
