/*
 * Runs the built program end to end against a private copy of a file-based registry, then checks
 * what it left behind. The constructor copies the stub registry and ini into a fresh random
 * folder. Run launches the program pointed at that folder. Dump flattens values.xml files into
 * sorted lines, and ExpectedCopy derives from instance 0001 what ClassesRoot should hold. Tests
 * compare these, the console text and log line counts, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace CmAutoRegistryUpdate.Tests
{
    /// <summary>
    /// Runs the built CmAutoRegistryUpdate.exe under Mono on a fresh copy of stubs/registry, with
    /// MONO_REGISTRY_PATH and TMPDIR in a temporary folder that is also its working folder.
    /// </summary>
    public class RegistryUpdateTests : IDisposable
    {
        static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Relative to the Registry folder; instance 0001 under this class key is the entry the
        /// default ini ID matches, as the first test asserts.
        /// </summary>
        static readonly string ClassKey = Path.Combine("LocalMachine", "system", "currentcontrolset", "control",
            "class", "{5989fce8-9cd0-467d-8a6a-5419e31529d4}");
        /// <summary>
        /// Run with a key waits for this exact text before typing, so it must match the program's
        /// output verbatim, or the key is only sent after all output has been read.
        /// </summary>
        const string Notice = "Other keys to exit program.";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string Registry => Path.Combine(root, "registry");
        string ClassesRoot => Path.Combine(Registry, "ClassesRoot");
        string TempFolder => Path.Combine(root, "tmp");
        string LogPath => Path.Combine(TempFolder, "CmAutoRegistryUpdate.log");
        string IniPath => Path.Combine(root, "CmAutoRegistryUpdate.ini");

        public RegistryUpdateTests()
        {
            // Walks up from the build output folder until an ancestor holds a stubs folder; if
            // none does, GetDirectoryName reaches null and Path.Combine throws.
            var stubs = ExeFolder;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs);
            CopyFolder(Path.Combine(stubs, "stubs", "registry"), Registry);
            Directory.CreateDirectory(TempFolder);
            // The ini is copied so tests can overwrite IniPath without touching the build output's
            // copy.
            File.Copy(Path.Combine(ExeFolder, "CmAutoRegistryUpdate.ini"), IniPath);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// File.Copy does not overwrite, so the target must be new, which the random root
        /// guarantees.
        /// </summary>
        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        /// <summary>
        /// Runs the program and returns what it printed. With a key, the program runs in a
        /// pseudo-terminal and the key is typed once the Windows 11 notice has been printed.
        /// </summary>
        string Run(string key = null)
        {
            var exe = Path.Combine(ExeFolder, "CmAutoRegistryUpdate.exe");
            // With a key, util-linux script runs mono in a pseudo-terminal (-q quiet, -e pass on
            // the exit code, -c command, typescript discarded to /dev/null).
            var start = key == null
                ? new ProcessStartInfo("mono", "\"" + exe + "\"")
                : new ProcessStartInfo("script", "-qec \"mono '" + exe + "'\" /dev/null");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = root;
            // MONO_REGISTRY_PATH sends Mono's registry reads and writes to the copy, and TMPDIR
            // puts the program's temp folder, and so LogPath, under root.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            start.EnvironmentVariables["TMPDIR"] = TempFolder;
            start.EnvironmentVariables["TERM"] = "xterm";
            using (var process = Process.Start(start))
            {
                var output = new StringBuilder();
                if (key != null)
                {
                    int c;
                    // Reads one char at a time and checks for the notice after each, stopping
                    // early if the stream ends first.
                    while (!output.ToString().Contains(Notice) && (c = process.StandardOutput.Read()) >= 0)
                        output.Append((char)c);
                    process.StandardInput.Write(key);
                    process.StandardInput.Flush();
                }
                // Output is read to the end before waiting, so a full pipe cannot block the
                // program; the wait is capped at 60 seconds.
                output.Append(process.StandardOutput.ReadToEnd());
                Assert.True(process.WaitForExit(60000));
                return output.ToString();
            }
        }

        /// <summary>
        /// Every value under a registry folder, as "key name=type:value", sorted.
        /// </summary>
        static List<string> Dump(string folder)
        {
            // A missing folder yields an empty list, so tests expecting nothing written pass when
            // ClassesRoot was never created.
            if (!Directory.Exists(folder))
                return new List<string>();
            // Example: folder\CLSID\{x}\values.xml holding value N of type t with text v gives
            // "\CLSID\{x} N=t:v"; values on the folder itself start with " ". Ordinal sorting
            // keeps the order independent of culture.
            return Directory.GetFiles(folder, "values.xml", SearchOption.AllDirectories)
                .SelectMany(file => XDocument.Load(file).Root.Elements("value").Select(value =>
                    Path.GetDirectoryName(file).Substring(folder.Length) + " " + value.Attribute("name").Value
                    + "=" + value.Attribute("type").Value + ":" + value.Value))
                .OrderBy(line => line, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// What ClassesRoot holds after a copy: the values of instance 0001's subkeys, with
        /// Classes\CLSID\{x} as CLSID\{x}.
        /// </summary>
        List<string> ExpectedCopy()
        {
            // Drops values set on 0001 itself (lines starting with " ") and strips the leading
            // \classes, so "\classes\CLSID\{x} N=t:v" becomes "\CLSID\{x} N=t:v"; the list is
            // sorted again because stripping changes the order.
            var classes = Path.DirectorySeparatorChar + "classes";
            return Dump(Path.Combine(Registry, ClassKey, "0001"))
                .Where(line => !line.StartsWith(" "))
                .Select(line => line.StartsWith(classes) ? line.Substring(classes.Length) : line)
                .OrderBy(line => line, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Throws if the log file does not exist.
        /// </summary>
        int LogLines(string start)
        {
            return File.ReadAllLines(LogPath).Count(line => line.StartsWith(start));
        }

        [Fact]
        public void CopiesTheApoRegistrationsOfTheMatchingDriverEntry()
        {
            var expected = ExpectedCopy();

            var output = Run();

            Assert.Contains("Write registries done!", output);
            // Guards against stub changes that would make the comparison empty or partial.
            Assert.Equal(30, expected.Count);
            Assert.Equal(expected, Dump(ClassesRoot));
            Assert.Equal(@"Target Device ID: hdaudio\func_01&ven_1a2b&dev_3c4d", File.ReadLines(LogPath).First());
            // The log gets one line per copied value.
            Assert.Equal(expected.Count, LogLines(@"CLSID\") + LogLines(@"AudioEngine\"));
        }

        [Fact]
        public void OnWindows11OnlyYContinues()
        {
            var version = Path.Combine(Registry, "LocalMachine", "software", "microsoft", "windows nt",
                "currentversion", "values.xml");
            // Changes the build number in the stub so the program takes its Windows 11 branch.
            File.WriteAllText(version, File.ReadAllText(version).Replace("19045", "22621"));

            var output = Run("n");

            Assert.Contains("is only required for Win10.", output);
            Assert.Contains("Don't need to run Auto Registry Update!", output);
            Assert.Contains(Notice, output);
            Assert.DoesNotContain("Write registries", output);
            // Answering "n" exits before any log is created.
            Assert.False(File.Exists(LogPath));
            Assert.Empty(Dump(ClassesRoot));

            // Second run on the same folder, now answering "y".
            output = Run("y");

            Assert.Contains("Write registries done!", output);
            Assert.Equal(ExpectedCopy(), Dump(ClassesRoot));
        }

        [Fact]
        public void AMatchingEntryThatLacksAValueStopsWithAnErrorAndWritesNothing()
        {
            var apo = Path.Combine(Registry, ClassKey, "0001", "audioengine", "audioprocessingobjects",
                "{3d8f1a52-7c4e-4b9a-8e26-5a1c0f7d9b42}", "values.xml");
            var document = XDocument.Load(apo);
            document.Root.Elements("value").Single(value => value.Attribute("name").Value == "Copyright").Remove();
            document.Save(apo);

            var output = Run();

            Assert.DoesNotContain("Write registries done!", output);
            Assert.Empty(Dump(ClassesRoot));
            Assert.Equal(1, LogLines("Error: "));
        }

        [Fact]
        public void AnIdThatNoEntryMatchesWritesNothing()
        {
            // An ID no entry matches still ends with the done message but copies nothing.
            File.WriteAllText(IniPath, "[Settings]\nTargetDeviceID=hdaudio\\func_01&ven_9999\n");

            var output = Run();

            Assert.Contains("Write registries done!", output);
            Assert.Empty(Dump(ClassesRoot));
            Assert.Equal(0, LogLines("Found the APO matching Device ID"));
            Assert.Equal(0, LogLines(@"CLSID\") + LogLines(@"AudioEngine\"));
        }

        [Fact]
        public void ARunOverExistingKeysReplacesTheirValues()
        {
            // The first run creates the keys, and the loop then changes two values so the second
            // run has something to overwrite.
            Run();
            foreach (var file in Directory.GetFiles(ClassesRoot, "values.xml", SearchOption.AllDirectories))
            {
                var document = XDocument.Load(file);
                foreach (var value in document.Root.Elements("value"))
                {
                    if (value.Attribute("name").Value == "MajorVersion")
                        value.Value = "0";
                    else if (value.Attribute("name").Value == "ThreadingModel")
                        value.Value = "Free";
                }
                document.Save(file);
            }

            var output = Run();

            Assert.Contains("Write registries done!", output);
            Assert.Equal(ExpectedCopy(), Dump(ClassesRoot));
            // The log already exists on the second run, so SimpleLog does not write its header
            // line again, while the done line is appended twice.
            Assert.Equal(1, LogLines("Target Device ID: "));
            Assert.Equal(2, LogLines("Write registries done!"));
        }

        [Fact]
        public void TheIdIsReadFromTheSettingsSection()
        {
            // The [Other] section names another device first, so a copy matching 0001 shows that
            // only [Settings] was read.
            File.WriteAllText(IniPath, "[Other]\nTargetDeviceID=hdaudio\\func_01&ven_1a2b&dev_5e6f\n"
                + "[Settings]\nTargetDeviceID=hdaudio\\func_01&ven_1a2b&dev_3c4d\n");

            Run();

            Assert.Equal(ExpectedCopy(), Dump(ClassesRoot));
        }
    }
}
