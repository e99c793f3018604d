/*
 * Exercises the INI writer and reader together. Each test writes through SetInifile and then opens
 * a GetIniFile on the same path to check what comes back. The cases cover typed values and their
 * defaults, sections and keys listed in the order they were first written, and deleting keys and
 * sections. The .cfg tests read right after the setters without calling UpdateFile. The last test
 * expects a file written with UpdateFile and Dispose to hold no plain text on disk, to be read
 * through a temporary copy, and to have that copy removed by Dispose.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text;
using TalviVel;
using Xunit;

namespace TalviVel.Tests
{
    public class IniFileTests
    {
        // The temporary copy of an encrypted file is named after the file, so each test has its own name.
        static string NewPath(string name)
        {
            // Deleting first makes each test start without an old file from an earlier run;
            // File.Delete does nothing when the file is absent.
            string path = Path.Combine(Path.GetTempPath(), name);
            File.Delete(path);
            return path;
        }

        [Fact]
        public void ValuesAreWrittenAndReadBackWithDefaults()
        {
            string path = NewPath("talvivel-values.cfg");
            var set = new SetInifile(path);
            // A value with a space and a non-ASCII letter checks that strings are stored whole.
            set.SetStrValue("Main", "User", "kim jänis");
            set.SetIntValue("Main", "Count", 3);
            set.SetBoolVale("Main", "Ready", true);
            set.SetStrValue("Main", "Size", "large");
            Assert.True(set.INIFileExist());
            Assert.StartsWith("[Main]", File.ReadAllText(path));

            var get = new GetIniFile(path);
            Assert.True(get.INIFileExist());
            Assert.Equal("kim jänis", get.GetStrValue("Main", "User", "none"));
            Assert.Equal(3, get.GetIntValue("Main", "Count", 0));
            Assert.True(get.GetBoolValue("Main", "Ready", false));
            Assert.Equal("none", get.GetStrValue("Main", "Missing", "none"));
            // Size holds "large", which is not a number, so the default 7 is expected instead of
            // an exception.
            Assert.Equal(7, get.GetIntValue("Main", "Size", 7));
            // A null section or a null key is expected to give back the default value.
            Assert.Equal("none", get.GetStrValue(null, "User", "none"));
            Assert.Equal("none", get.GetStrValue("Main", null, "none"));
        }

        [Fact]
        public void SectionsKeysAndValuesAreListed()
        {
            string path = NewPath("talvivel-lists.cfg");
            var set = new SetInifile(path);
            set.SetStrValue("Main", "User", "kim");
            set.SetStrValue("View", "Width", "800");
            set.SetStrValue("Main", "Count", "3");
            // Writing User again replaces its value in place, so the key order stays User, Count
            // and Main still comes before View.
            set.SetStrValue("Main", "User", "lee");

            var get = new GetIniFile(path);
            Assert.Equal("lee", get.GetStrValue("Main", "User", ""));
            Assert.Equal(new[] { "Main", "View" }, get.GetAllSection());
            Assert.Equal(new[] { "User", "Count" }, get.GetAllKey("Main"));
            var values = new NameValueCollection();
            get.GetAllValue("View", ref values);
            Assert.Equal("800", values["Width"]);
            // Single confirms that the collection holds just View's one key.
            Assert.Single(values);
            Assert.True(get.KeyExists("Main", "Count"));
            Assert.False(get.KeyExists("View", "User"));
        }

        [Fact]
        public void DeletedKeysAndSectionsAreGoneAndTheRestStays()
        {
            string path = NewPath("talvivel-delete.cfg");
            var set = new SetInifile(path);
            set.SetStrValue("Main", "User", "kim");
            set.SetStrValue("Main", "Count", "3");
            set.SetStrValue("View", "Width", "800");

            // Removing one key keeps the section and its other keys, while removing a section
            // drops all of its keys, as the asserts below expect.
            set.DeleteKey("Main", "User");
            set.DelSection("View");

            var get = new GetIniFile(path);
            Assert.Equal(new[] { "Main" }, get.GetAllSection());
            Assert.Equal(new[] { "Count" }, get.GetAllKey("Main"));
            Assert.Equal("gone", get.GetStrValue("View", "Width", "gone"));
        }

        [Fact]
        public void EncryptedFileIsEditedThroughATemporaryCopy()
        {
            string path = NewPath("talvivel-secret.ini");
            var set = new SetInifile(path);
            set.SetStrValue("Main", "User", "kim");
            set.SetIntValue("Main", "Count", 3);
            set.UpdateFile();
            set.Dispose();

            byte[] disk = File.ReadAllBytes(path);
            // Checking both UTF-16 and UTF-8 decodings rules out the value being stored as plain
            // text in either encoding.
            Assert.DoesNotContain("kim", Encoding.Unicode.GetString(disk));
            Assert.DoesNotContain("kim", Encoding.UTF8.GetString(disk));

            var get = new GetIniFile(path);
            Assert.Equal("kim", get.GetStrValue("Main", "User", ""));
            Assert.Equal(3, get.GetIntValue("Main", "Count", 0));
            // The temporary name is derived from the file path, so a fresh helper computes the
            // same name the reader used.
            string temp = new KW_CryptoIni_AES().CreateTempFileName(get.FilePath);
            Assert.True(File.Exists(temp));
            // Disposing the reader is expected to delete the temporary plain copy.
            get.Dispose();
            Assert.False(File.Exists(temp));
        }
    }
}
