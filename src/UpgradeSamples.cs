/*
 * Creates paired 2005 and 2008 copies of solution and project files under one or more directory
 * trees, and records the changes in source control through tf.exe when it is available. Main asks
 * for confirmation, stores the switches in static DirProcessor fields, and passes each path to
 * ProcessDirectories. ProcessDirectories finds every directory holding .sln or *proj files and
 * processes those directories in sorted order. For each directory, DirProcessor groups files by
 * base name and finds the format of an unsuffixed file from its name or contents. It then writes
 * converted copies named with 2005 or 2008, incrementing project GUIDs on every conversion. New
 * files go to tf add, and the unsuffixed original is deleted once both variants exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace UpgradeSamples {
    /// <summary>
    /// Holds the entry point and directory discovery; all per-file work is done by the nested
    /// DirProcessor.
    /// </summary>
    class Program {
        /// <summary>
        /// Any argument starting with '-' counts as a switch, and unknown switches are counted but
        /// otherwise ignored. Switches only set static DirProcessor fields. They therefore all take
        /// effect before the first directory is processed, which matters because the tf.exe lookup
        /// happens once.
        /// </summary>
        static void Main(string[] args) {
            int ArgCountProcessed = 0;
            string[] pathsToProcess = null;

            // Nothing on disk is touched unless the user confirms at the prompt.
            if (warning() == false) return;

            for (int i = 0; i < args.Length; i++) {
                string curArg = args[i];
                if (args[i][0] == '-') {
                    ArgCountProcessed++;

                    // Get Command Parameters
                    if (curArg == "-debug")
                        Debugger.Break();
                    else if (curArg == "-notfs")
                        DirProcessor._tfexe = "";
                    else if (curArg == "-dodeletes")
                        DirProcessor._doDeletes = true;
                    else if (curArg == "-verbose")
                        DirProcessor._verbose = true;

                }
            }

            // If at least one argument is not a switch, the whole args array becomes the path list
            // and the switches are skipped again in the loop below. With only switches, or none,
            // the current directory is used. Example: '-verbose C:\src' is two arguments with one
            // processed, so C:\src is handled.
            if (args.Length > ArgCountProcessed) {
                pathsToProcess = args;
            }

            if (pathsToProcess == null) {
                pathsToProcess = new string[] { Directory.GetCurrentDirectory() };
            }

            foreach (string curArg in pathsToProcess) {
                // Switch entries were already handled above and are passed over here.
                if (curArg[0] == '-') { }
                else ProcessDirectories(curArg);
            }
        }

        /// <summary>
        /// Returns true only when the typed answer, lowercased, equals 'yes' exactly; leading or
        /// trailing spaces make it fail.
        /// </summary>
        private static bool warning() {
            Console.WriteLine("WARNING");
            Console.WriteLine("WARNING   This is a command line program and operates on existing files");
            Console.WriteLine("WARNING   beginning with the current directory.  Only run this program");
            Console.WriteLine("WARNING   if you understand its operations.");
            Console.WriteLine("WARNING");
            Console.WriteLine("");
            Console.Write("Type 'yes' and press ENTER to continue, otherwise abort: ");
            string ans = Console.ReadLine();

            return ans.ToLower() == "yes";
        }

        private static void ProcessDirectories(string dirpath) {
            // Both searches recurse through all subdirectories, and '*.*proj' matches any
            // extension ending in proj, such as csproj and vbproj.
            string[] slnFiles = Directory.GetFiles(dirpath, "*.sln", System.IO.SearchOption.AllDirectories);
            string[] projFiles = Directory.GetFiles(dirpath, "*.*proj", System.IO.SearchOption.AllDirectories);
            // Each directory is listed once even when it holds several matching files, so
            // DirProcessor runs once per directory and finds the files again with its own
            // non-recursive search.
            List<string> dirList = new List<string>();

            // Create a list of directories containing VS Projects or Solutions
            foreach (string w in slnFiles) {
                string fp = Path.GetDirectoryName(w);
                if (!dirList.Contains(fp)) dirList.Add(fp);
            }
            foreach (string w in projFiles) {
                string fp = Path.GetDirectoryName(w);
                if (!dirList.Contains(fp)) dirList.Add(fp);
            }

            // Sort the directories and handle the files in those directories
            // so that the operations will appear in the TF Source Control
            // in directory order
            dirList.Sort();
            // A failure in one directory is caught inside ProcessDirectory, so it does not stop
            // the remaining directories; the returned flag is not checked here.
            foreach (string d in dirList) {
                DirProcessor.ProcessDirectory(d);
            }
        }

        /// <summary>
        /// Works on one directory per instance through the static ProcessDirectory entry point. The
        /// switches, the tf.exe path and the last error are static and shared by every instance.
        /// </summary>
        public class DirProcessor {
            private System.IO.DirectoryInfo _di = null;
            public static bool _doDeletes = false;
            public static bool _verbose = false;
            /// <summary>
            /// Null means tf.exe has not been looked up yet. An empty string means source control
            /// operations are off, either from -notfs or a failed lookup. Any other value is the
            /// full path of tf.exe.
            /// </summary>
            public static string _tfexe = null;

            /// <summary>
            /// Throws when the directory is missing; ProcessDirectory catches this and keeps the
            /// message.
            /// </summary>
            public DirProcessor(string dirpath) {
                _di = new System.IO.DirectoryInfo(dirpath);
                if (!(_di.Exists)) throw new Exception("Directory does not exist");
            }

            /// <summary>
            /// Message of the last failure. It is reset at the start of every ProcessDirectory call
            /// and exposed through LastError.
            /// </summary>
            private static string _lastError = null;

            /// <summary>
            /// Returns true when the directory was processed without an exception, and false
            /// otherwise with the exception message stored in _lastError.
            /// </summary>
            public static bool ProcessDirectory(string d) {
                bool b = false;
                _lastError = null;

                // Get TF.EXE
                if (_tfexe == null) {
                    // The registry lookup runs only while _tfexe is still null, so only on the
                    // first call. Later calls see either a path or an empty string and skip it.
                    _tfexe = Microsoft.Win32.Registry.GetValue(
                         "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\9.0",
                         "InstallDir", "") as string;
                    if ((_tfexe != null) && (_tfexe.Length > 0)) {
                        _tfexe = Path.Combine(_tfexe, @"tf.exe");
                        // Clears _tfexe when tf.exe is not present in the install directory read
                        // from the registry.
                        if ((_tfexe == null) || (_tfexe.Length == 0) || (File.Exists(_tfexe) == false)) _tfexe = "";
                    }
                    // Pauses once so the user can continue without source control. Because _tfexe
                    // stays empty afterwards, later calls do not show this again.
                    if ((_tfexe == null) || (_tfexe.Length == 0)) {
                        _tfexe = "";
                        _lastError = "TF.EXE cannot be found.  TFS operations will not be performed";
                        Console.WriteLine(_lastError);
                        Console.WriteLine("-- Press Enter to Continue, Ctrl-C to terminate. --");
                        Console.ReadLine();
                        Console.WriteLine();
                    }
                }

                try {
                    DirProcessor dp = new DirProcessor(d);
                    dp.ProcessDir();
                    b = true;
                } catch (Exception ldpex) {
                    _lastError = ldpex.Message;
                    b = false;
                }

                return b;
            }

            /// <summary>
            /// Solutions are handled before project files in the same directory, and each set is
            /// searched without recursion.
            /// </summary>
            private void ProcessDir() {
                if (_verbose) Console.WriteLine("Processing directory: " + _di.FullName);

                System.IO.FileInfo[] slns = _di.GetFiles("*.sln", System.IO.SearchOption.TopDirectoryOnly);
                System.IO.FileInfo[] projs = _di.GetFiles("*.*proj", System.IO.SearchOption.TopDirectoryOnly);

                ProcessFiles(slns);
                ProcessFiles(projs);
            }

            /// <summary>
            /// Handles one base-name group per call and then recurses on the remaining files. The
            /// first file always matches its own base name, so each call removes at least one file
            /// and the recursion ends.
            /// </summary>
            private void ProcessFiles(System.IO.FileInfo[] fis) {
                if ((fis == null) || (fis.Length == 0)) return;
                string currentVer = null;
                string fn2005 = null;
                string fn2008 = null;
                // Files of one name with and without 2005/2008 are handled together, the rest after them
                string baseName = fis[0].Name.Replace("2005", "").Replace("2008", "");
                List<System.IO.FileInfo> others = new List<System.IO.FileInfo>();

                foreach (System.IO.FileInfo fi in fis) {
                    // Example: for Foo.sln, Foo2005.sln and Bar.sln, the first two share the base
                    // name Foo.sln and are handled now, while Bar.sln goes to the next call.
                    if (fi.Name.Replace("2005", "").Replace("2008", "") != baseName) { others.Add(fi); continue; }
                    if (fi.Name.Contains("2005")) fn2005 = fi.FullName;
                    if (fi.Name.Contains("2008")) fn2008 = fi.FullName;
                    if ((fi.Name.Contains("2005") == false)
                        && (fi.Name.Contains("2008") == false))
                        currentVer = fi.FullName;
                }

                // When only one suffixed variant exists, the missing one is generated from it.
                // When both exist, nothing is converted.
                if ((fn2005 != null) || (fn2008 != null)) {
                    if ((fn2005 != null) && (fn2008 == null)) fn2008 = ProcessFile2005to2008(fn2005);
                    else if ((fn2008 != null) && (fn2005 == null)) fn2005 = ProcessFile2008to2005(fn2008);
                } else if (currentVer != null) {
                    // An unsuffixed file is converted according to its detected format. Its copy
                    // in the other format is made first, and that copy is converted back to give
                    // the same-format suffixed file. Example: Foo.sln in 2005 format yields
                    // Foo2008.sln, then Foo2005.sln from Foo2008.sln. A null or older result
                    // leaves the file alone.
                    string currentFileIdeVer = GetFileIdeVersion(currentVer);
                    if (currentFileIdeVer == "2005") {
                        fn2008 = ProcessFile2005to2008(currentVer);
                        // The 2005 copy comes from the 2008 copy, so its GUID groups are
                        // incremented twice relative to the unsuffixed file. For example, a first
                        // group of 0000000A becomes 0000000B in the 2008 copy and 0000000C in the
                        // 2005 copy.
                        if (fn2005 == null) fn2005 = ProcessFile2008to2005(fn2008);
                    } else if (currentFileIdeVer == "2008") {
                        fn2005 = ProcessFile2008to2005(currentVer);
                        if (fn2008 == null) fn2008 = ProcessFile2005to2008(fn2005);
                    }
                }

                // The unsuffixed file is deleted only when both suffixed names are known. With
                // source control off, the delete happens only when -dodeletes was given.
                if ((currentVer != null) && (fn2005 != null && fn2008 != null)) RunTfDelete(currentVer);
                ProcessFiles(others.ToArray());
            }

            /// <summary>
            /// Picks the solution or project converter by extension and adds a newly written file
            /// through tf.exe. A null result means the target name already existed, so nothing was
            /// written or added.
            /// </summary>
            private string ProcessFile2005to2008(string fn) {
                string ret = null;
                bool isSln = fn.ToLower().EndsWith(".sln");
                if (isSln) ret = ProcessSln2005to2008(fn);
                else ret = ProcessProj2005to2008(fn);
                if ((ret != null) && (ret.Length > 0)) RunTfAdd(ret);
                return ret;
            }
            
            /// <summary>
            /// Same dispatch as ProcessFile2005to2008, in the other direction.
            /// </summary>
            private string ProcessFile2008to2005(string fn) {
                string ret = null;
                bool isSln = fn.ToLower().EndsWith(".sln");
                if (isSln) ret = ProcessSln2008to2005(fn);
                else ret = ProcessProj2008to2005(fn);
                if ((ret != null) && (ret.Length > 0)) RunTfAdd(ret);
                return ret;
            }

            /// <summary>
            /// Both wrappers go through RunTfExe, so with source control off an add does nothing
            /// and returns false.
            /// </summary>
            public bool RunTfAdd(string fpath) {
                return RunTfExe(new string[] { "add", fpath });
            }

            public bool RunTfDelete(string fpath) {
                return RunTfExe(new string[] { "delete", fpath });
            }

            /// <summary>
            /// With source control off, only delete is carried out: directly on disk, and only
            /// under -dodeletes. The read-only flag is cleared first so FileInfo.Delete does not
            /// refuse the file. The method still returns false in that case.
            /// </summary>
            public bool RunTfExe(string[] args) {
                // Check if no TFS operations and only supported command is delete
                if ((_tfexe == null) || (_tfexe.Length == 0)) {
                    if (_doDeletes && (args != null) && (args.Length >= 2) && (args[0] == "delete")) {
                        // start at 1 since the first parameter is not a file
                        for (int i = 1; i < args.Length; i++) {
                            FileInfo fi = new FileInfo(args[i]);
                            if (fi.Exists) {
                                if (fi.IsReadOnly) {
                                    FileAttributes fa = fi.Attributes;
                                    fa &= ~FileAttributes.ReadOnly;
                                    fi.Attributes = fa;
                                }
                                fi.Delete();
                            }
                        }
                    }

                    return false;
                }


                // Each argument is wrapped in double quotes so a path with spaces reaches tf.exe
                // as one argument.
                StringBuilder sbargs = new StringBuilder();
                foreach (string w in args) {
                    if (sbargs.Length > 0) sbargs.Append(' ');
                    sbargs.Append('\"');
                    sbargs.Append(w);
                    sbargs.Append('\"');
                }
                Process p = new Process();
                ProcessStartInfo pinfo = new ProcessStartInfo(_tfexe, sbargs.ToString());
                pinfo.CreateNoWindow = true;
                pinfo.UseShellExecute = false;
                pinfo.RedirectStandardOutput = true;
                p.StartInfo = pinfo;
                p.Start();
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot stall tf.exe while this process waits for it to exit.
                Console.Write(p.StandardOutput.ReadToEnd());
                p.WaitForExit();

                return (p.ExitCode == 0);
            }

            /// <summary>
            /// Returns the static message, so it reflects the most recent ProcessDirectory call
            /// across all instances.
            /// </summary>
            public string LastError {
                get { return _lastError; }
            }

            /// <summary>
            /// Returns false for a null string or a null or empty list, and skips null entries.
            /// Returns true as soon as one entry occurs as an ordinal, case-sensitive substring.
            /// </summary>
            private bool StringContainsAnyOf(string str, string[] vals) {
                bool ret = false;

                if ((str != null) && (vals != null) && (vals.Length > 0)) {
                    foreach (string w in vals) {
                        if (w == null) continue;
                        if (str.Contains(w)) {
                            ret = true;
                            break;
                        }
                    }
                }

                return ret;
            }

            /// <summary>
            /// Returns false for a null string or a null or empty list. Null entries are skipped,
            /// so a list holding only nulls yields true.
            /// </summary>
            private bool StringContainsAllOf(string str, string[] vals) {
                bool ret = false;

                if ((str != null) && (vals != null) && (vals.Length > 0)) {
                    ret = true;
                    foreach (string w in vals) {
                        if (w == null) continue;
                        if (str.Contains(w) == false) {
                            ret = false;
                            break;
                        }
                    }
                }

                return ret;
            }

            /// <summary>
            /// Returns "2008", "2005", "2003", "2002" or null. The file name is checked first, so a
            /// suffix in the name overrides the contents, and 2008 wins when both 2008 and 2005
            /// appear. The file is read only when the name gives no answer.
            /// </summary>
            public string GetFileIdeVersion(string filename) {
                string ret = null;

                // Check filename to see if it has a version
                string name = Path.GetFileName(filename);
                if (name.Contains("200")) {
                    if (name.Contains("2008")) ret = "2008";
                    else if (name.Contains("2005")) ret = "2005";
                    else if (name.Contains("2003")) ret = "2003";
                    else if (name.Contains("2002")) ret = "2002";
                }

                if (ret == null) {
                    string allText = System.IO.File.ReadAllText(filename);

                    // Check contents of the file to see if it has a version
                    if (filename.ToLower().EndsWith("proj")) {
                        // The 2008 markers are the ToolsVersion attribute right after the msbuild
                        // namespace, an OldToolsVersion element, or a 2008 output folder, all of
                        // which ProcessProj2005to2008 writes. Leaving out the first letter of
                        // Debug and Release matches either case of it. The older formats need all
                        // three of their markers at once.
                        if (StringContainsAnyOf(allText, new string[]{
                            @"xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"" ToolsVersion=",
                            @"<OldToolsVersion>",
                            @"ebug2008",
                            @"elease2008"}))
                            ret = "2008";
                        else if (StringContainsAnyOf(allText, new string[]{
                            @"<ProductVersion>8.",
                            @"ebug2005",
                            @"elease2005"}))
                            ret = "2005";
                        else if (StringContainsAllOf(allText, new string[]{
                            @"<VisualStudioProject>",
                            @"ProductVersion = 7.1",
                            @"ProjectGuid = ""{"}))
                            ret = "2003";
                        else if (StringContainsAllOf(allText, new string[]{
                            @"<VisualStudioProject>",
                            @"ProductVersion = 7.0",
                            @"ProjectGuid = ""{"}))
                            ret = "2002";
                    } else if (filename.ToLower().EndsWith(".sln")) {
                        // Solutions are matched by their Format Version header: 10.0 maps to 2008,
                        // 9.0 to 2005, 8.0 to 2003 and 7.0 to 2002. Other file types or unknown
                        // content leave null, which makes ProcessFiles skip the file.
                        if (allText.Contains("Format Version 10.0")) ret = "2008";
                        else if (allText.Contains("Format Version 9.0")) ret = "2005";
                        else if (allText.Contains("Format Version 8.0")) ret = "2003";
                        else if (allText.Contains("Format Version 7.0")) ret = "2002";
                    }
                    allText = null;
                }

                return ret;
            }

            /// <summary>
            /// Reads the first eight characters as a hexadecimal number, adds one, and replaces
            /// that eight-digit group, keeping the rest of the GUID. Example: 1A2B3C4D-... becomes
            /// 1A2B3C4E-.... The uint addition wraps in the default unchecked context, so FFFFFFFF
            /// becomes 00000000.
            /// </summary>
            private string incrementGuid(string strGuid) {
                string firsthalf = strGuid.Substring(0, 8);
                uint current = uint.Parse(firsthalf, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                string oldfh = current.ToString("X8");
                current = current + 1;
                string newfh = current.ToString("X8");
                strGuid = strGuid.Replace(oldfh, newfh);
                return strGuid;
            }

            /// <summary>
            /// Processes SLN 2005 to 2008
            /// </summary>
            /// <returns>null if no action taken, 
            /// else it returns the new filename created</returns>
            public string ProcessSln2005to2008(string fpath) {
                System.IO.FileInfo file = new FileInfo(fpath);
                // The target name swaps 2005 for 2008, or inserts 2008 before the extension; for
                // example, Foo.sln becomes Foo2008.sln. A name already holding 2008 maps to
                // itself, which exists, so null is returned.
                string newpath = Path.Combine(file.DirectoryName, file.Name);

                if (file.Name.Contains("2005")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace("2005", "2008"));
                } else if (!file.Name.Contains("2008")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace(file.Extension, "2008" + file.Extension));
                }
                // Collapses doubled backslashes in the combined path.
                newpath = newpath.Replace("\\\\", "\\");

                // An existing target is never overwritten; the method returns null instead.
                if ((System.IO.File.Exists(newpath) == false)) {
                    /// Get File Data
                    System.IO.StreamReader sr = new System.IO.StreamReader(fpath, true);
                    Encoding enc = sr.CurrentEncoding;
                    String scontent = sr.ReadToEnd();
                    sr.Close();

                    /// Perform File Update
                    String newcontent = scontent.Replace(@"Visual Studio 2005", @"Visual Studio 2008")
                        .Replace(@"Format Version 9.00", @"Format Version 10.00");

                    int idx = 0;  // current index in the string
                    int gidx = -1;  // GUID starting offset in the string
                    do {
                        // Each project entry reads Project("{type}") = "Name", "path", "{guid}".
                        // The text from '=' to the project's own '{' holds the name and relative
                        // path, so its .csproj or .vbproj reference is renamed to the 2008
                        // variant. Other project extensions keep their names.
                        idx = newcontent.IndexOf("Project(\"{", idx, StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0) {
                            idx = newcontent.IndexOf('=', idx);
                            gidx = newcontent.IndexOf('{', idx);

                            string file1 = newcontent.Substring(idx, gidx - idx);
                            if (file1.Contains("2005")) {
                                file1 = file1.Replace("2005", "2008");
                            } else if (!file1.Contains("2008")) {
                                file1 = file1.Replace(".vbproj", "2008.vbproj");
                                file1 = file1.Replace(".csproj", "2008.csproj");
                            }
                            newcontent = newcontent.Substring(0, idx) + file1 + newcontent.Substring(gidx);

                            // idx now points at the project GUID. That GUID is incremented and
                            // replaced throughout the solution, so configuration entries that use
                            // it follow along, in step with the same increment applied to the
                            // project file's ProjectGuid.
                            idx = newcontent.IndexOf('{', idx) + 1;
                            gidx = newcontent.IndexOf('}', idx);
                            string strguid1 = newcontent.Substring(idx, gidx - idx);
                            string strguid2 = incrementGuid(strguid1);
                            newcontent = newcontent.Replace(strguid1, strguid2);
                        }
                    } while (idx >= 0);

                    /// Apply file changes to FileName
                    System.IO.StreamWriter fo = new System.IO.StreamWriter(newpath, false, enc);
                    fo.Write(newcontent);
                    fo.Close();

                    return newpath;
                }

                return null;
            }

            /// <summary>
            /// Processes SLN 2008 to 2005
            /// </summary>
            /// <returns>null if no action taken, 
            /// else it returns the new filename created</returns>
            public string ProcessSln2008to2005(string fpath) {
                // Same naming rule as the 2005-to-2008 converter, pointed at 2005.
                System.IO.FileInfo file = new FileInfo(fpath);
                string newpath = Path.Combine(file.DirectoryName, file.Name);

                if (file.Name.Contains("2008")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace("2008", "2005"));
                } else if (!file.Name.Contains("2005")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace(file.Extension, "2005" + file.Extension));
                }
                newpath = newpath.Replace("\\\\", "\\");

                if ((System.IO.File.Exists(newpath) == false)) {
                    /// Get File Data
                    System.IO.StreamReader sr = new System.IO.StreamReader(fpath, true);
                    Encoding enc = sr.CurrentEncoding;
                    String scontent = sr.ReadToEnd();
                    sr.Close();

                    /// Perform File Update
                    String newcontent = scontent.Replace(@"Visual Studio 2008", @"Visual Studio 2005")
                        .Replace(@"Format Version 10.00", @"Format Version 9.00");

                    int idx = 0;  // current index in the string
                    int gidx = -1;  // GUID starting offset in the string
                    do {
                        // Same renaming and GUID increment as the 2005-to-2008 loop, with project
                        // references renamed toward 2005.
                        idx = newcontent.IndexOf("Project(\"{", idx, StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0) {
                            idx = newcontent.IndexOf('=', idx);
                            gidx = newcontent.IndexOf('{', idx);

                            string file1 = newcontent.Substring(idx, gidx - idx);
                            if (file1.Contains("2008")) {
                                file1 = file1.Replace("2008", "2005");
                            } else if (!file1.Contains("2005")) {
                                file1 = file1.Replace(".vbproj", "2005.vbproj");
                                file1 = file1.Replace(".csproj", "2005.csproj");
                            }
                            newcontent = newcontent.Substring(0, idx) + file1 + newcontent.Substring(gidx);

                            idx = newcontent.IndexOf('{', idx) + 1;
                            gidx = newcontent.IndexOf('}', idx);
                            string strguid1 = newcontent.Substring(idx, gidx - idx);
                            string strguid2 = incrementGuid(strguid1);
                            newcontent = newcontent.Replace(strguid1, strguid2);
                        }
                    } while (idx >= 0);

                    /// Apply file changes to FileName
                    System.IO.StreamWriter fo = new System.IO.StreamWriter(newpath, false, enc);
                    fo.Write(newcontent);
                    fo.Close();

                    return newpath;
                }

                return null;
            }

            /// <summary>
            /// Processes PROJ 2005 to 2008
            /// </summary>
            /// <returns>null if no action taken, 
            /// else it returns the new filename created</returns>
            public string ProcessProj2005to2008(string fpath) {
                System.IO.FileInfo file = new FileInfo(fpath);
                string newpath = Path.Combine(file.DirectoryName, file.Name);

                if (file.Name.Contains("2005")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace("2005", "2008"));
                } else if (!file.Name.Contains("2008")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace(file.Extension, "2008" + file.Extension));
                }
                newpath = newpath.Replace("\\\\", "\\");

                if ((System.IO.File.Exists(newpath) == false)) {
                    /// Get File Data
                    System.IO.StreamReader sr = new System.IO.StreamReader(fpath, true);
                    Encoding enc = sr.CurrentEncoding;
                    String scontent = sr.ReadToEnd();
                    sr.Close();

                    /// Perform File Update
                    String newcontent = scontent.Replace(
                        @"/msbuild/2003"">", @"/msbuild/2003"" ToolsVersion=""3.5"">");

                    // idx moves past '<ProjectGuid>' and the '{', and idx2 stops before the '}'
                    // that precedes '<', so only the bare GUID is incremented. Example:
                    // <ProjectGuid>{1A2B3C4D-...}</ProjectGuid> yields 1A2B3C4D-....
                    int idx = newcontent.IndexOf("<ProjectGuid>", 0, StringComparison.OrdinalIgnoreCase);
                    int idx2 = -1;

                    if (idx >= 0) {
                        idx = idx + "<ProjectGuid>".Length + 1;
                        idx2 = newcontent.IndexOf('<', idx) - 1;
                        string strguid1 = newcontent.Substring(idx, idx2 - idx);
                        string strguid2 = incrementGuid(strguid1);
                        newcontent = newcontent.Substring(0, idx) + strguid2 + newcontent.Substring(idx2);
                    }

                    // Inserts an OldToolsVersion 2.0 element, ended with CRLF, after the line that
                    // follows the one holding <FileUpgradeFlags>, using that following line's
                    // leading whitespace as indentation. Contains here is case-sensitive while
                    // IndexOf ignores case. Without FileUpgradeFlags nothing is inserted.
                    if (newcontent.Contains("<FileUpgradeFlags>")) {
                        idx2 = newcontent.IndexOf("<FileUpgradeFlags>", 0, StringComparison.OrdinalIgnoreCase);
                        idx = newcontent.IndexOf('\n', idx2) + 1;
                        idx2 = newcontent.IndexOf('<', idx);
                        string newline = newcontent.Substring(idx, idx2-idx);
                        idx = newcontent.IndexOf('\n', idx2)+1;
                        newcontent = newcontent.Substring(0,idx) + newline + "<OldToolsVersion>2.0</OldToolsVersion>\r\n" + newcontent.Substring(idx);
                    } else {
                        idx2 = newcontent.IndexOf("</PropertyGroup>", 0, StringComparison.OrdinalIgnoreCase);
                    }
                    // The output path search starts at idx2: after the inserted element, or at the
                    // first </PropertyGroup>.
                    idx = idx2;

                    do {
                        // Rewrites each <OutputPath> line up to its newline. A 2005 suffix becomes
                        // 2008; otherwise 2008 is appended after every ebug or elease. Example:
                        // bin\Debug\ becomes bin\Debug2008\. No further match ends the loop.
                        idx = newcontent.IndexOf("<OutputPath>", idx, StringComparison.OrdinalIgnoreCase);
                        if (idx > 0) {
                            idx2 = newcontent.IndexOf('\n', idx);
                            string subcon = newcontent.Substring(idx, idx2 - idx);
                            if (subcon.IndexOf("2005") > 0) subcon = subcon.Replace("2005", "2008");
                            else if (subcon.IndexOf("ebug") > 0) subcon = subcon.Replace("ebug", "ebug2008");
                            else if (subcon.IndexOf("elease") > 0) subcon = subcon.Replace("elease", "elease2008");
                            newcontent = newcontent.Substring(0, idx) + subcon + newcontent.Substring(idx2);

                            // Continuing from the old line end is sound because the rewritten line
                            // only grew or stayed the same, so the next search starts past this
                            // line's tag.
                            idx = idx2;
                        }
                    } while (idx > 0);

                    /// Apply file changes to FileName
                    System.IO.StreamWriter fo = new System.IO.StreamWriter(newpath, false, enc);
                    fo.Write(newcontent);
                    fo.Close();

                    return newpath;
                }

                return null;
            }

            /// <summary>
            /// Processes PROJ 2008 to 2005
            /// </summary>
            /// <returns>null if no action taken, 
            /// else it returns the new filename created</returns>
            public string ProcessProj2008to2005(string fpath) {
                System.IO.FileInfo file = new FileInfo(fpath);
                // Same naming rule as ProcessSln2008to2005; for example, Foo2008.csproj becomes
                // Foo2005.csproj.
                string newpath = Path.Combine(file.DirectoryName, file.Name);

                if (file.Name.Contains("2008")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace("2008", "2005"));
                } else if (!file.Name.Contains("2005")) {
                    newpath = Path.Combine(file.DirectoryName, file.Name.Replace(file.Extension, "2005" + file.Extension));
                }
                newpath = newpath.Replace("\\\\", "\\");

                if ((System.IO.File.Exists(newpath) == false)) {
                    /// Get File Data
                    System.IO.StreamReader sr = new System.IO.StreamReader(fpath, true);
                    Encoding enc = sr.CurrentEncoding;
                    String scontent = sr.ReadToEnd();
                    sr.Close();

                    /// Perform File Update
                    String newcontent = scontent.Replace(@"/msbuild/2003"" ToolsVersion=""3.5"">", @"/msbuild/2003"">");

                    // Same GUID extraction and increment as in ProcessProj2005to2008.
                    int idx = newcontent.IndexOf("<ProjectGuid>", 0, StringComparison.OrdinalIgnoreCase);
                    int idx2 = -1;
                    if (idx >= 0) {
                        idx = idx + "<ProjectGuid>".Length + 1;
                        idx2 = newcontent.IndexOf('<', idx) - 1;
                        string strguid1 = newcontent.Substring(idx, idx2 - idx);
                        string strguid2 = incrementGuid(strguid1);
                        newcontent = newcontent.Substring(0, idx) + strguid2 + newcontent.Substring(idx2);
                    }

                    // Removes the whole line holding <OldToolsVersion>: idx walks back to just
                    // after the previous newline, and idx2 moves past the next newline. Without
                    // that element, idx stays at the ProjectGuid position, or at -1 when no
                    // ProjectGuid exists, which is reset to 0.
                    if (newcontent.Contains("<OldToolsVersion>")) {
                        idx2 = newcontent.IndexOf("<OldToolsVersion>", 0, StringComparison.OrdinalIgnoreCase);
                        idx = idx2;
                        while (newcontent[idx-1] != '\n') idx--;
                        idx2 = newcontent.IndexOf('\n', idx2) + 1;
                        newcontent = newcontent.Substring(0, idx) + newcontent.Substring(idx2);
                    }
                    if (idx < 0) idx = 0;

                    do {
                        idx = newcontent.IndexOf("<OutputPath>", idx, StringComparison.OrdinalIgnoreCase);
                        if (idx > 0) {
                            idx2 = newcontent.IndexOf('\n', idx);
                            string subcon = newcontent.Substring(idx, idx2 - idx);
                            // Reverse of the 2008 rule: 2008 becomes 2005, otherwise 2005 is
                            // appended after ebug or elease. Example: bin\Release\ becomes
                            // bin\Release2005\.
                            if (subcon.IndexOf("2008") > 0) subcon = subcon.Replace("2008", "2005");
                            else if (subcon.IndexOf("ebug") > 0) subcon = subcon.Replace("ebug", "ebug2005");
                            else if (subcon.IndexOf("elease") > 0) subcon = subcon.Replace("elease", "elease2005");
                            newcontent = newcontent.Substring(0, idx) + subcon + newcontent.Substring(idx2);

                            idx = idx2;
                        }
                    } while (idx > 0);

                    /// Apply file changes to FileName
                    System.IO.StreamWriter fo = new System.IO.StreamWriter(newpath, false, enc);
                    fo.Write(newcontent);
                    fo.Close();

                    return newpath;
                }

                return null;
            }
        }
    }
}
