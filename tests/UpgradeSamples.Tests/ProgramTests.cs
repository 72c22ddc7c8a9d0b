/*
 * Runs the built converter under mono as a child process, against sample solution and project
 * files in a temporary folder, and checks which files it writes, keeps or deletes and what the new
 * copies contain. Each test instance gets its own root folder with a registry folder inside it,
 * and Dispose removes both. Setting reads paths stored in the test assembly's metadata: the
 * program executable, and a stubs folder for the TFS case. Run sends the prompt answer on standard
 * input, waits for the process to exit with code 0, and returns what it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace UpgradeSamples.Tests {
    // Each test makes a folder of sample files and starts the built program on it under mono, as a
    // user does: the answer to the prompt on standard input, options and folders as arguments.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// A solution at format 9.00 with one project. The conversion tests expect this project's
        /// GUID to change in each copy.
        /// </summary>
        const string Sln2005 = "Microsoft Visual Studio Solution File, Format Version 9.00\r\n"
            + "# Visual Studio 2005\r\n"
            + "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App.csproj\", \"{1A2B3C4D-0000-1111-2222-333344445555}\"\r\n"
            + "EndProject\r\n";
        /// <summary>
        /// Holds an empty FileUpgradeFlags and two OutputPath groups. The tests expect the copies
        /// to place OldToolsVersion after FileUpgradeFlags and to add a version suffix to each
        /// output folder.
        /// </summary>
        const string Proj2005 = "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\r\n"
            + "  <PropertyGroup>\r\n"
            + "    <ProductVersion>8.0.50727</ProductVersion>\r\n"
            + "    <ProjectGuid>{1A2B3C4D-0000-1111-2222-333344445555}</ProjectGuid>\r\n"
            + "    <FileUpgradeFlags>\r\n"
            + "    </FileUpgradeFlags>\r\n"
            + "  </PropertyGroup>\r\n"
            + "  <PropertyGroup>\r\n"
            + "    <OutputPath>bin\\Debug\\</OutputPath>\r\n"
            + "  </PropertyGroup>\r\n"
            + "  <PropertyGroup>\r\n"
            + "    <OutputPath>bin\\Release\\</OutputPath>\r\n"
            + "  </PropertyGroup>\r\n"
            + "</Project>\r\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a separate folder.
        /// </summary>
        readonly string _root;
        /// <summary>
        /// Passed to the child as MONO_REGISTRY_PATH, so the program's registry reads see only keys
        /// that a test writes here.
        /// </summary>
        readonly string _registry;

        public ProgramTests() {
            // The "N" format gives 32 hex digits with no hyphens, which keeps the folder name
            // unique and free of hyphens.
            _root = Path.Combine(Path.GetTempPath(), "upgradesamples-" + Guid.NewGuid().ToString("N"));
            _registry = Path.Combine(_root, "registry");
            Directory.CreateDirectory(_registry);
        }

        public void Dispose() {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Single throws if the key is missing or appears twice. GetFullPath makes a relative value
        /// absolute against the test's current directory.
        /// </summary>
        static string Setting(string name) {
            return Path.GetFullPath(typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == name).Value);
        }

        void Write(string name, string content) {
            string path = Path.Combine(_root, name);
            // Creates any missing parent folders, so nested names such as "VS2008/App/App.csproj"
            // can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        string Read(string name) {
            return File.ReadAllText(Path.Combine(_root, name));
        }

        string[] Files(string dir) {
            // Returns bare names sorted by ordinal order, so the expected arrays match whatever
            // order the file system lists them in. For example, "App.csproj" sorts before
            // "App2005.csproj" because '.' comes before '2'.
            return Directory.GetFiles(Path.Combine(_root, dir)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        // Runs the program in _root with MONO_REGISTRY_PATH at the test's own folder; returns its output.
        string Run(string input, params string[] args) {
            ProcessStartInfo psi = new ProcessStartInfo("mono") {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = _root
            };
            // ArgumentList passes each argument separately, so a temporary path that contains
            // spaces is not split.
            psi.ArgumentList.Add(Setting("ProgramExe"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            // The change applies only to the child's environment.
            psi.Environment["MONO_REGISTRY_PATH"] = _registry;
            using (Process p = Process.Start(psi)) {
                p.StandardInput.Write(input);
                // Closing standard input gives the child end-of-file, so any read past the
                // supplied lines returns instead of waiting.
                p.StandardInput.Close();
                // The output is read to the end before waiting, so the child cannot block on a
                // full output pipe.
                string output = p.StandardOutput.ReadToEnd();
                // Fails the test after 60 seconds instead of hanging.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void AnswerOtherThanYesEndsTheRunWithNothingWritten() {
            Write("App/App.sln", Sln2005);
            Write("App/App.csproj", Proj2005);
            string output = Run("no\n", "-notfs", "-verbose", _root);
            Assert.Contains("Type 'yes' and press ENTER to continue", output);
            Assert.DoesNotContain("Processing directory", output);
            // The file list is unchanged, which shows nothing was written.
            Assert.Equal(new[] { "App.csproj", "App.sln" }, Files("App"));
        }

        [Fact]
        public void OlderVersionsAreLeftAloneAndVerboseListsFoldersSorted() {
            // Solutions are found before projects: without the sort Web would come before Core.
            Write("Web/Site.sln", "Microsoft Visual Studio Solution File, Format Version 8.00\r\n");
            // An older project format (a VisualStudioProject root element) is expected to survive
            // even with -dodeletes.
            Write("Core/Core.csproj", "<VisualStudioProject>\r\n    <CSHARP ProjectType = \"Local\" ProductVersion = \"7.10.3077\" "
                + "SchemaVersion = \"2.0\" ProjectGuid = \"{1A2B3C4D-0000-1111-2222-333344445555}\">\r\n");
            string output = Run("yes\n", "-notfs", "-dodeletes", "-verbose", _root);
            int core = output.IndexOf("Processing directory: " + Path.Combine(_root, "Core"));
            int web = output.IndexOf("Processing directory: " + Path.Combine(_root, "Web"));
            // Passing the output as the message shows it in full when the order check fails.
            Assert.True(core >= 0 && web > core, output);
            Assert.Equal(new[] { "Core.csproj" }, Files("Core"));
            Assert.Equal(new[] { "Site.sln" }, Files("Web"));
        }

        [Fact]
        public void Version2005FilesGetA2008AndA2005Copy() {
            Write("App/App.sln", Sln2005);
            Write("App/App.csproj", Proj2005);
            // A year in the folder's path is not the file's version.
            Write("VS2008/App/App.csproj", Proj2005);
            // The answer is capitalized here, yet conversion still happens. Without -dodeletes,
            // the originals keep their exact text.
            Run("Yes\n", "-notfs", _root);
            Assert.Equal(new[] { "App.csproj", "App.sln", "App2005.csproj", "App2005.sln", "App2008.csproj", "App2008.sln" }, Files("App"));
            Assert.Equal(Sln2005, Read("App/App.sln"));
            Assert.Equal(Proj2005, Read("App/App.csproj"));

            string sln = Read("App/App2008.sln");
            Assert.Contains("Format Version 10.00\r\n# Visual Studio 2008\r\n", sln);
            // The 2008 copy refers to the renamed project. Its GUID's first group goes from
            // 1A2B3C4D to 1A2B3C4E, and the 2005 copy below gets 1A2B3C4F, so all three GUIDs
            // differ.
            Assert.Contains("\"App2008.csproj\", \"{1A2B3C4E-0000-1111-2222-333344445555}\"", sln);
            string proj = Read("App/App2008.csproj");
            Assert.Contains("/msbuild/2003\" ToolsVersion=\"3.5\">", proj);
            Assert.Contains("<ProjectGuid>{1A2B3C4E-0000-1111-2222-333344445555}</ProjectGuid>", proj);
            Assert.Contains("</FileUpgradeFlags>\r\n    <OldToolsVersion>2.0</OldToolsVersion>\r\n", proj);
            Assert.Contains("<OutputPath>bin\\Debug2008\\</OutputPath>", proj);
            Assert.Contains("<OutputPath>bin\\Release2008\\</OutputPath>", proj);

            sln = Read("App/App2005.sln");
            Assert.Contains("Format Version 9.00\r\n# Visual Studio 2005\r\n", sln);
            Assert.Contains("\"App2005.csproj\", \"{1A2B3C4F-0000-1111-2222-333344445555}\"", sln);
            proj = Read("App/App2005.csproj");
            Assert.DoesNotContain("ToolsVersion", proj);
            Assert.Contains("<ProjectGuid>{1A2B3C4F-0000-1111-2222-333344445555}</ProjectGuid>", proj);
            Assert.Contains("<OutputPath>bin\\Debug2005\\</OutputPath>", proj);
            // The nested folder received identical input, so its copies must match the App copies
            // byte for byte.
            Assert.Equal(Read("App/App2008.csproj"), Read("VS2008/App/App2008.csproj"));
            Assert.Equal(proj, Read("VS2008/App/App2005.csproj"));
        }

        [Fact]
        public void Version2008ProjectIsConvertedBackAndReadOnlyOriginalDeleted() {
            Write("Lib/Lib.csproj", "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" ToolsVersion=\"3.5\">\r\n"
                + "  <PropertyGroup>\r\n"
                + "    <ProjectGuid>{0000000A-0000-1111-2222-333344445555}</ProjectGuid>\r\n"
                + "    <OldToolsVersion>2.0</OldToolsVersion>\r\n"
                + "  </PropertyGroup>\r\n"
                + "  <PropertyGroup>\r\n"
                + "    <OutputPath>bin\\Debug2008\\</OutputPath>\r\n"
                + "  </PropertyGroup>\r\n"
                + "</Project>\r\n");
            // Even with the read-only flag, -dodeletes removes the original, as the next check
            // shows.
            File.SetAttributes(Path.Combine(_root, "Lib/Lib.csproj"), FileAttributes.ReadOnly);
            Run("yes\n", "-notfs", "-dodeletes", _root);
            Assert.Equal(new[] { "Lib2005.csproj", "Lib2008.csproj" }, Files("Lib"));
            string proj = Read("Lib/Lib2005.csproj");
            Assert.DoesNotContain("ToolsVersion", proj);
            // Converting back changes the GUID from 0000000A to 0000000B. The OutputPath suffix
            // changes from 2008 to 2005.
            Assert.Contains("<ProjectGuid>{0000000B-0000-1111-2222-333344445555}</ProjectGuid>", proj);
            Assert.Contains("<OutputPath>bin\\Debug2005\\</OutputPath>", proj);
            // The 2008 copy keeps the original's output folder.
            Assert.Contains("<OutputPath>bin\\Debug2008\\</OutputPath>", Read("Lib/Lib2008.csproj"));
        }

        [Fact]
        public void LoneVersionedFileGetsItsPairAndExistingPairIsKept() {
            Write("Solo/Solo2005.sln", Sln2005);
            // When both versioned files already exist, neither is rewritten. Their placeholder
            // text stays as it is.
            Write("Pair/Pair2005.sln", "kept");
            Write("Pair/Pair2008.sln", "kept too");
            // Unrelated files in one folder are each paired; none is deleted unconverted.
            Write("Mixed/One.sln", Sln2005);
            Write("Mixed/Two.sln", Sln2005);
            Write("Mixed/Three2005.sln", Sln2005);
            Run("yes\n", "-notfs", "-dodeletes", _root);
            Assert.Equal(new[] { "Solo2005.sln", "Solo2008.sln" }, Files("Solo"));
            Assert.Contains("Format Version 10.00", Read("Solo/Solo2008.sln"));
            Assert.Equal("kept", Read("Pair/Pair2005.sln"));
            Assert.Equal("kept too", Read("Pair/Pair2008.sln"));
            // One and Two each get both copies and lose their originals. Three2005 gains only its
            // missing partner.
            Assert.Equal(new[] { "One2005.sln", "One2008.sln", "Three2005.sln", "Three2008.sln", "Two2005.sln", "Two2008.sln" }, Files("Mixed"));
        }

        [Fact]
        public void TfsAddsTheCopiesAndDeletesTheOriginals() {
            // Follows mono's registry layout: each key is a folder and values.xml holds its
            // values. InstallDir points the program at the stubs folder, where it looks for the tf
            // tool.
            string key = Path.Combine(_registry, "LocalMachine", "software", "microsoft", "visualstudio", "9.0");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"InstallDir\" type=\"string\">" + Setting("StubsDir") + "</value></values>");
            Write("App/App.sln", Sln2005);
            Write("App/App.csproj", Proj2005);
            // Without -notfs, the TFS steps run.
            string output = Run("yes\n", _root);
            Assert.Equal(new[] { "App2005.csproj", "App2005.sln", "App2008.csproj", "App2008.sln" }, Files("App"));
            string app = Path.Combine(_root, "App");
            Assert.Contains(Path.Combine(app, "App2008.sln"), output);
            // The pending file is sorted so that the order of the tf calls does not matter. It
            // lists four adds for the copies and deletes for both originals, even though
            // -dodeletes is not passed.
            Assert.Equal(new[] {
                "add " + Path.Combine(app, "App2005.csproj"), "add " + Path.Combine(app, "App2005.sln"),
                "add " + Path.Combine(app, "App2008.csproj"), "add " + Path.Combine(app, "App2008.sln"),
                "delete " + Path.Combine(app, "App.csproj"), "delete " + Path.Combine(app, "App.sln")
            }, File.ReadAllLines(Path.Combine(_root, "tf-pending.txt")).OrderBy(l => l, StringComparer.Ordinal));
        }

        [Fact]
        public void WithoutTfExeTheCurrentFolderIsConvertedAndOriginalsStay() {
            Write("App/App.sln", Sln2005);
            Write("App/App.csproj", Proj2005);
            // With no folder argument, the program converts its working directory, which is the
            // test root. No registry key exists here, so the tf tool is not found and the
            // originals stay.
            string output = Run("yes\n\n", "-debug");
            Assert.Contains("TF.EXE cannot be found.  TFS operations will not be performed", output);
            Assert.Equal(new[] { "App.csproj", "App.sln", "App2005.csproj", "App2005.sln", "App2008.csproj", "App2008.sln" }, Files("App"));
        }
    }
}
