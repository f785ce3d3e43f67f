/*
 * Tests for the ini reader and writer, ini merging, formatting and JSON export, folder mirroring
 * and zip packing. Every test works inside a TempFolder that the using block disposes, and
 * TempFolder.Write returns the full path of the file it writes, so that path can go straight into
 * the code under test. The tests chain nothing and share no state.
 */
using System.IO;
using System.IO.Packaging;
using System.Linq;
using AC.Launcher.Utility;
using Xunit;

namespace AC.Launcher.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WritesCreateTheFileAndReadsIgnoreCase()
        {
            using (var t = new TempFolder())
            {
                // The "new" folder does not exist yet, so the first write has to create the folder
                // as well as the file.
                var ini = new IniFile(t.Path + "new/launcher.ini");
                ini.IniWriteValue("THEME", "name", "dark");
                // Section and key names match regardless of case, so this overwrites "dark".
                // GetCategories and GetKeys later return the names in upper case.
                ini.IniWriteValue("theme", "NAME", "light");
                ini.IniWriteValue("WINDOW", "SCALE", 1.5);
                // The trailing spaces are trimmed, so this replaces 1.5 instead of adding a second
                // WINDOW section or SCALE key, which is why GetKeys("WINDOW") holds only "SCALE".
                ini.IniWriteValue("WINDOW ", "SCALE ", 2.5);

                var read = new IniFile(t.Path + "new/launcher.ini");
                Assert.Equal("light", read.IniReadValue("Theme", "Name"));
                Assert.Equal(2.5, read.IniReadDouble("window", "scale"));
                Assert.True(read.IniAssertValue("THEME", "NAME", "light"));
                Assert.Equal(new[] { "THEME", "WINDOW" }, read.GetCategories());
                Assert.Equal(new[] { "NAME" }, read.GetKeys("theme"));
                Assert.Equal(new[] { "SCALE" }, read.GetKeys("WINDOW"));
                // A missing key or a missing section reads as an empty string, not null.
                Assert.Equal("", read.IniReadValue("THEME", "missing"));
                Assert.Equal("", read.IniReadValue("NOSECTION", "name"));
            }
        }

        [Fact]
        public void NumbersAbsentOrNotNumericReadAsZero()
        {
            using (var t = new TempFolder())
            {
                // X has a value that is not a number, and ";Y=3" is a comment line, so Y is
                // absent. Both read as 0, and so does a double from a file that does not exist.
                var ini = new IniFile(t.Write("a.ini", "[WINDOW]\nLIMITWIDTH=1280\nX=wide\n;Y=3\n"));
                Assert.Equal(1280, ini.IniReadInt32("WINDOW", "LIMITWIDTH"));
                Assert.Equal(0, ini.IniReadInt32("WINDOW", "X"));
                Assert.Equal(0, ini.IniReadInt32("WINDOW", "Y"));
                Assert.Equal(0, new IniFile(t.Path + "none.ini").IniReadDouble("A", "B"));
            }
        }

        [Fact]
        public void AddsAKeyInsideItsSectionNotAtTheEnd()
        {
            using (var t = new TempFolder())
            {
                var file = t.Write("a.ini", "[A]\nX=1\n\n[B]\nY=2\n");
                new IniFile(file).IniWriteValue("A", "Z", "3");
                // Z goes in after the last key of [A], ahead of the blank line that separates [A]
                // from [B].
                Assert.Equal(new[] { "[A]", "X=1", "Z=3", "", "[B]", "Y=2" }, File.ReadAllLines(file));
            }
        }
    }

    public class AppIniFileTests
    {
        [Fact]
        public void MergeFillsOnlyEmptyKeys()
        {
            using (var t = new TempFolder())
            {
                var source = t.Write("s.ini", "[A]\nX=src\nY=src\n[B]\nZ=src\n");
                var target = t.Write("t.ini", "[A]\nX=mine\nY=\n");
                // Two keys are filled: A/Y, which is empty in the target, and B/Z, which is absent
                // from it. A/X keeps "mine" because it already has a value.
                Assert.Equal(2, AppIniFile.Merge(source, target));
                var ini = new IniFile(target);
                Assert.Equal("mine", ini.IniReadValue("A", "X"));
                Assert.Equal("src", ini.IniReadValue("A", "Y"));
                Assert.Equal("src", ini.IniReadValue("B", "Z"));
            }
        }

        [Fact]
        public void FormatKeepsOnlyKeysSectionsAndComments()
        {
            using (var t = new TempFolder())
            {
                var file = t.Write("f.ini", "[A]\r\nX=1\r\ngarbage\r\n\r\n;note\r\n[B]\r\nY=2");
                AppIniFile.Format(file);
                var nl = System.Environment.NewLine;
                // The "garbage" line, which has no '=', is dropped along with the blank line
                // before ";note". A blank line is put before [B], a newline ends the file, and
                // every "\r\n" becomes Environment.NewLine.
                Assert.Equal("[A]" + nl + "X=1" + nl + ";note" + nl + nl + "[B]" + nl + "Y=2" + nl, File.ReadAllText(file));
            }
        }

        [Fact]
        public void GetAsJsonObjectForm()
        {
            using (var t = new TempFolder())
            {
                var file = t.Write("race.ini", "[race]\nMODEL=Ferrari_458\nname=\tMy Race\n[HEADER]\nVERSION=1\n");
                // Section and key names come out in upper case. The tab after "name=" is trimmed,
                // and the MODEL value is lowered while NAME keeps its case. HEADER is left out
                // because it is in the ignore list.
                Assert.Equal("{\"RACE\":{\"MODEL\":\"ferrari_458\",\"NAME\":\"My Race\"}}",
                    AppIniFile.GetAsJson(file, false, new[] { "HEADER" }));
            }
        }

        [Fact]
        public void GetAsJsonArrayForm()
        {
            using (var t = new TempFolder())
            {
                var file = t.Write("lb.ini", "[0]\nNAME=a\nTIME=1\n[1]\nNAME=b\nTIME=2\n");
                // In the array form, each section becomes an array of its values in file order
                // under "aaData", and the section names are dropped.
                Assert.Equal("{\"aaData\":[[\"a\",\"1\"],[\"b\",\"2\"]]}", AppIniFile.GetAsJson(file, true, new string[0]));
            }
        }
    }

    public class AppFolderAndZipTests
    {
        [Fact]
        public void MirrorWithoutOverwriteKeepsFilesInSubfolders()
        {
            using (var t = new TempFolder())
            {
                t.Write("src/a.ini", "new");
                t.Write("src/sub/b.ini", "new");
                t.Write("src/sub/c.ini", "new");
                t.Write("dst/a.ini", "old");
                t.Write("dst/sub/b.ini", "old");
                // Existing destination files keep their "old" text, even in subfolders, while
                // sub/c.ini, which is missing there, is copied.
                AppFolder.MirrorFolder(t.Path + "src", t.Path + "dst", false, false);
                Assert.Equal("old", File.ReadAllText(t.Path + "dst/a.ini"));
                Assert.Equal("old", File.ReadAllText(t.Path + "dst/sub/b.ini"));
                Assert.Equal("new", File.ReadAllText(t.Path + "dst/sub/c.ini"));
            }
        }

        [Fact]
        public void AddFileToZipAddsAndReplacesAnEntry()
        {
            using (var t = new TempFolder())
            {
                var zip = t.Path + "report.zip";
                ZipFile.AddFileToZip(zip, t.Write("one/log.txt", "first"));
                ZipFile.AddFileToZip(zip, t.Write("errors.txt", "oops"));
                // Entries are named by file name only, so two/log.txt replaces the part added from
                // one/log.txt, and the zip ends with two parts.
                ZipFile.AddFileToZip(zip, t.Write("two/log.txt", "second"));
                using (var package = Package.Open(zip, FileMode.Open))
                {
                    // Under Mono the part keeps the ".\\" of its name; on Windows it is "/log.txt".
                    var parts = package.GetParts().ToDictionary(p => p.Uri.ToString().Replace(".\\", ""), p => new StreamReader(p.GetStream()).ReadToEnd());
                    Assert.Equal(2, parts.Count);
                    Assert.Equal("second", parts["/log.txt"]);
                    Assert.Equal("oops", parts["/errors.txt"]);
                }
            }
        }
    }
}
