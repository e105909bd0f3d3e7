/*
 * these tests run the built program end to end as a child process and check what it leaves behind.
 * Run makes a scratch folder of empty cast files, copies the program in, and starts it under a
 * terminal. It feeds two keys, collects the printed text, and reads the one .sql file written next
 * to the program. It then restores folder rights and deletes the folder. Updates keeps only the
 * sorted UPDATE lines, so the order in which the program writes them does not matter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Chestnut.Tests
{
    public class ProgramTests
    {
        // starts the program in a terminal from a fresh folder (with a space in its name)
        // that holds the given cast files, hits a key twice, and returns the .sql file and the output;
        // a name ending in "/" is a folder that cannot be read, so root runs the program as nobody
        private static (string, string) Run(params string[] s_files)
        {
            // the 32 hex digits keep parallel runs apart, and the space tests that the quoted path
            // on the command line holds
            string s_root = Path.Combine(Path.GetTempPath(), "Program test " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(s_root);
            // open to all, so the program can write its .sql file when run as nobody
            File.SetUnixFileMode(s_root, (UnixFileMode)0x1FF);
            foreach (string s_name in new[] { "Program.dll", "Program.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, s_name), Path.Combine(s_root, s_name));
            }
            foreach (string s_file in s_files)
            {
                // for a name like "7/" GetDirectoryName gives the folder itself, so it is created
                // here before its rights are removed
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(s_root, s_file)));
                if (s_file.EndsWith("/"))
                {
                    File.SetUnixFileMode(Path.Combine(s_root, s_file), UnixFileMode.None);
                    continue;
                }
                File.WriteAllText(Path.Combine(s_root, s_file), "");
            }

            // root skips permission checks, so without dropping to uid 65534 the unreadable folder
            // would still be read
            string s_user = Environment.IsPrivilegedProcess ? "setpriv --reuid=65534 --regid=65534 --clear-groups " : "";
            // script gives the program a pseudo-terminal; -e passes on its exit code and /dev/null
            // keeps the session log off disk
            ProcessStartInfo psi = new ProcessStartInfo("script", new[] { "-qec", s_user + "dotnet \"" + s_root + "/Program.dll\"", "/dev/null" });
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write("xx");
                // without Flush the keys can sit in the buffer, and the program would wait until
                // the 60 second limit
                p.StandardInput.Flush();
                // Result throws if output has not closed within 60 seconds, failing the test
                // instead of hanging
                string s_output = p.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result;
                p.WaitForExit();
                // Single throws unless exactly one .sql file exists, so each test also demands the
                // file
                string s_sql = File.ReadAllText(Directory.GetFiles(s_root, "*.sql").Single());
                foreach (string s_file in s_files.Where(s => s.EndsWith("/")))
                {
                    // the owner needs rights back, or the recursive delete cannot enter the folder
                    File.SetUnixFileMode(Path.Combine(s_root, s_file), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                Directory.Delete(s_root, true);
                return (s_sql, s_output);
            }
        }

        private static string[] Updates(string s_sql)
        {
            // trimming \r keeps lines matching when the file uses CRLF endings
            return s_sql.Split('\n').Select(s => s.TrimEnd('\r')).Where(s => s.StartsWith("UPDATE")).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void WritesOneUpdateASpriteAFolder()
        {
            (string s_sql, string s_output) = Run("10/hh_furni_xx_chair.cct", "10/hh_furni_xx_lamp.cct", "20/hh_furni_xx_table.cct", "20/hh_furni_xx_lamp.cct");

            Assert.Equal(new[]
            {
                "UPDATE items_definitions SET cast_directory = '10' WHERE sprite = 'chair' LIMIT 1;",
                "UPDATE items_definitions SET cast_directory = '10' WHERE sprite = 'lamp' LIMIT 1;",
                "UPDATE items_definitions SET cast_directory = '20' WHERE sprite = 'lamp' LIMIT 1;",
                "UPDATE items_definitions SET cast_directory = '20' WHERE sprite = 'table' LIMIT 1;",
            }, Updates(s_sql));
            Assert.Contains("query file contains directories for 4 items.", s_output);
        }

        [Fact]
        public void SkipsWhatIsNoFurniCastAndWritesEachSpriteOnce()
        {
            (string s_sql, string s_output) = Run("abc/hh_furni_xx_bed.cct", "5/hh_furni_xx_rug.txt", "5/hh_other_desk.cct", "5/hh_furni_xx_s_sofa.cct", "5/hh_furni_xx_sofa.cct", "5/hh_furni_xx_o'neil.cct");

            // the abc folder, the .txt file and the hh_other cast give no line; s_sofa and sofa
            // give one sofa line, and the quote in o'neil is doubled
            Assert.Equal(new[]
            {
                "UPDATE items_definitions SET cast_directory = '5' WHERE sprite = 'o''neil' LIMIT 1;",
                "UPDATE items_definitions SET cast_directory = '5' WHERE sprite = 'sofa' LIMIT 1;",
            }, Updates(s_sql));
            Assert.Contains("query file contains directories for 2 items.", s_output);
        }

        [Fact]
        public void KeepsWhatItWroteWhenAFolderCannotBeRead()
        {
            (string s_sql, string s_output) = Run("7/");

            Assert.Contains("Unhandled error occurred", s_output);
            // the header is still there, so what was written before the failure is kept
            Assert.StartsWith("-- This file contains SQL queries", s_sql);
        }
    }
}
