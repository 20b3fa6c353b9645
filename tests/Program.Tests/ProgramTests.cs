/*
 * Runs Program.exe under mono as a separate process against a fresh temporary working folder, then
 * checks the files it leaves there. Run writes the library list, passes the kind, the folder and
 * the file-name parts, and waits for the process to exit. Read and the tests read back files whose
 * names carry the "run#" prefix. The three plug-in types below give each kind exactly one match in
 * this test assembly, and the last test calls the assembly-resolve handler directly through
 * reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Each class derives from or implements one of the three plug-in base types, so every kind
    /// should report exactly one type from this assembly.
    /// </summary>
    public class TestFilter : VLF.Filter { }
    public class TestCommand : VLF.InternalTypes.ICommandHandlerBase { }
    public class TestRelationship : VLF.RelationshipHandler { }

    public class ProgramTests
    {
        static readonly string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Absolute path to this test assembly, which Program loads as a library.
        /// </summary>
        static readonly string TestLibrary = Path.Combine(ProgramFolder, "Program.Tests.dll");

        // Starts Program.exe as its caller does and returns the working folder it wrote into.
        static string Run(string kind, params string[] libraries)
        {
            // A new GUID-named folder for each run keeps one test from reading another test's
            // output.
            string workingDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingDirectory);
            // With no libraries the paths file is not written, and
            // FailedRunWritesMessageToErrorFileOnly depends on that.
            if (libraries.Length > 0)
                File.WriteAllLines(Path.Combine(workingDirectory, "run#paths.txt"), libraries);
            // Program gets the prefix "run" and the names separately, but the files are named
            // prefix, "#", then name, for example run#result.txt, as Read rebuilds them.
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(ProgramFolder, "Program.exe") + "\" " + kind + " \"" + workingDirectory
                + "\" run paths.txt result.txt error.txt failures.txt");
            start.UseShellExecute = false;
            // The process starts in the temp folder rather than ProgramFolder, so
            // RelativeLibraryPathIsTakenFromProgramFolder shows that names are resolved against
            // Program's folder and not the current directory.
            start.WorkingDirectory = Path.GetTempPath();
            using (Process process = Process.Start(start))
                process.WaitForExit();
            return workingDirectory;
        }

        static string Read(string workingDirectory, string name)
        {
            return File.ReadAllText(Path.Combine(workingDirectory, "run#" + name));
        }

        [Theory]
        [InlineData("FILTER", "Program.Tests.TestFilter")]
        [InlineData("COMMAND", "Program.Tests.TestCommand")]
        [InlineData("RELATIONSHIP", "Program.Tests.TestRelationship")]
        public void EachKindListsExactlyItsTypes(string kind, string type)
        {
            string workingDirectory = Run(kind, TestLibrary);
            // The result file holds the type's full name followed by the library's file name, and
            // nothing else.
            Assert.Equal(new[] { type, "Program.Tests.dll" }, File.ReadAllLines(Path.Combine(workingDirectory, "run#result.txt")));
            Assert.Equal("", Read(workingDirectory, "failures.txt"));
        }

        [Fact]
        public void FailedLibraryIsListedAndOthersStillLoad()
        {
            string missing = Path.Combine(ProgramFolder, "Missing.dll");
            // The blank entry must be skipped rather than listed as a failure, and the missing
            // library must not stop the next one from loading.
            string workingDirectory = Run("FILTER", missing, "  ", TestLibrary);
            Assert.Equal(missing + Environment.NewLine, Read(workingDirectory, "failures.txt"));
            Assert.Contains("Program.Tests.TestFilter", Read(workingDirectory, "result.txt"));
        }

        [Fact]
        public void RelativeLibraryPathIsTakenFromProgramFolder()
        {
            string workingDirectory = Run("FILTER", "Program.Tests.dll");
            Assert.Contains("Program.Tests.TestFilter", Read(workingDirectory, "result.txt"));
        }

        [Fact]
        public void FailedRunWritesMessageToErrorFileOnly()
        {
            string workingDirectory = Run("FILTER");
            Assert.Contains("run#paths.txt", Read(workingDirectory, "error.txt"));
            Assert.False(File.Exists(Path.Combine(workingDirectory, "run#result.txt")));
        }

        [Fact]
        public void UnknownKindWritesNoFile()
        {
            string workingDirectory = Run("OTHER", TestLibrary);
            // The one file is run#paths.txt, so an unknown kind writes no result, error or
            // failures file.
            Assert.Single(Directory.GetFiles(workingDirectory));
        }

        [Fact]
        public void AssemblyResolveServesEmbeddedVlf()
        {
            MethodInfo resolve = Assembly.LoadFrom(Path.Combine(ProgramFolder, "Program.exe"))
                .GetType("Program").GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static);
            // The sender is null; a second identical request must return the same Assembly
            // instance, and an unrelated name must give null.
            Assembly vlf = (Assembly)resolve.Invoke(null, new object[] { null,
                new ResolveEventArgs("VLF, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") });
            Assert.NotNull(vlf.GetType("VLF.Filter"));
            Assert.Same(vlf, resolve.Invoke(null, new object[] { null,
                new ResolveEventArgs("VLF, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") }));
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Other, Version=1.0.0.0") }));
        }
    }
}
