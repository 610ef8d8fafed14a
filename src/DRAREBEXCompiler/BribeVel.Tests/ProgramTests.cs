/*
 * Runs Program.Main end to end: each test writes C# sources and a JSON instructions file into a
 * new temporary directory, passes that file's path to Main, and captures what Main prints. Compile
 * builds the ModCompileInstructions, serializes it and hands it to Run, which returns the exit
 * code with the console text. The tests then check the exit code, the printed messages, and
 * whether Mod.dll exists or can be loaded and called.
 */
using ModModels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace BribeVel.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The assembly that defines object, plus System.Runtime.dll from the same folder, is the
        /// smallest reference set that lets these snippets compile.
        /// </summary>
        private static readonly string CoreLib = typeof(object).Assembly.Location;
        private static readonly string[] References = { CoreLib, Path.Combine(Path.GetDirectoryName(CoreLib), "System.Runtime.dll") };

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private string Dll => Path.Combine(dir, "Mod.dll");

        /// <summary>
        /// Console.Out is swapped for a StringWriter so Main's messages can be returned, and the
        /// finally block restores the original writer even if Main throws.
        /// </summary>
        private static (int ExitCode, string Output) Run(params string[] args)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// When no references are given, the default pair is used. Each call overwrites the same
        /// instructions.json, so one test can compile several times.
        /// </summary>
        private (int ExitCode, string Output) Compile(string[] paths, string[] references = null, bool rejectShadyCode = false)
        {
            var instructions = new ModCompileInstructions { OutputFileName = Dll, MainClass = "Mod.Main", Paths = paths, AssemblyReferenceLocations = references ?? References, RejectShadyCode = rejectShadyCode };
            var path = Path.Combine(dir, "instructions.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(instructions));
            return Run(path);
        }

        private string Source(string name, string code)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, code);
            return path;
        }

        [Fact]
        public void CompilesSourcesIntoLoadableDll()
        {
            // A stale file is written first, so loading the result proves the output was actually
            // rewritten.
            File.WriteAllText(Dll, "old");
            var main = Source("Main.cs", "namespace Mod { public static class Main { public static int Run() { return Helper.Twice(21); } } }");
            var helper = Source("Helper.cs", "namespace Mod { static class Helper { public static int Twice(int x) { return x * 2; } } }");

            Assert.Equal((0, "Compiling \"Mod.Main\"..." + Environment.NewLine), Compile(new[] { main, helper }));
            // Run returns Helper.Twice(21) = 42, which shows that both files went into one
            // assembly.
            Assert.Equal(42, Assembly.LoadFile(Dll).GetType("Mod.Main").GetMethod("Run").Invoke(null, null));
        }

        [Fact]
        public void CompileErrorIsPrintedAndLeavesNoDll()
        {
            // With the stale file in place, the later File.Exists check shows that a failed
            // compile removes the old output.
            File.WriteAllText(Dll, "old");
            var (exitCode, output) = Compile(new[] { Source("Broken.cs", "class Broken { int Value() { return \"text\"; } }") });

            Assert.Equal(1, exitCode);
            Assert.Contains("Cannot implicitly convert type 'string' to 'int' at 0,36", output);
            Assert.False(File.Exists(Dll));
        }

        [Fact]
        public void RejectShadyCodeRefusesForbiddenIdentifiersAndExternAlias()
        {
            var shady = new[] { Source("Shady.cs", "class Shady { bool Exists() { return System.IO.File.Exists(\"x\"); } }") };
            var externAlias = new[] { Source("Alias.cs", "extern alias Other; class Alias { }") };

            var (exitCode, output) = Compile(shady, rejectShadyCode: true);
            Assert.Equal(1, exitCode);
            Assert.Contains("Parsing error: File is not allowed as an identifier", output);

            (exitCode, output) = Compile(new[] { Source("Escaped.cs", "class Escaped { bool Exists() { return System.IO.@File.Exists(\"x\"); } }") }, rejectShadyCode: true);
            // The verbatim @File form gets the same message, so the check compares identifier
            // names without the @ prefix.
            Assert.Equal(1, exitCode);
            Assert.Contains("Parsing error: File is not allowed as an identifier", output);

            (exitCode, output) = Compile(new[] { Source("Reflected.cs", "class Reflected { object Exists() { return System.Type.GetType(\"System.IO.File\").GetMethod(\"Exists\").Invoke(null, new object[] { \"x\" }); } }") }, rejectShadyCode: true);
            // Reflection is blocked by the GetType name itself, before the string "System.IO.File"
            // matters.
            Assert.Equal(1, exitCode);
            Assert.Contains("Parsing error: GetType is not allowed as an identifier", output);

            (exitCode, output) = Compile(externAlias, rejectShadyCode: true);
            Assert.Equal(1, exitCode);
            Assert.Contains("Parsing error: External code is not allowed", output);

            // With the check off by default, the same forbidden code compiles.
            Assert.Equal(0, Compile(shady).ExitCode);
            Assert.True(File.Exists(Dll));
        }

        [Fact]
        public void BadInputIsReported()
        {
            // This file is never created in the new directory.
            var missing = Path.Combine(dir, "missing.json");

            Assert.Equal((1, "Invalid argument count" + Environment.NewLine), Run());
            Assert.Equal((1, "Could not find mod instructions file at " + missing + Environment.NewLine), Run(missing));

            // A path that does not exist, given as the only reference, is reported as a
            // referencing error.
            var (exitCode, output) = Compile(new[] { Source("Mod.cs", "class Mod { }") }, new[] { missing });
            Assert.Equal(1, exitCode);
            Assert.Contains("Assembly referencing error: ", output);

            (exitCode, output) = Compile(new[] { missing });
            // A missing source file counts as unparsable, and with no usable sources the compile
            // fails.
            Assert.Equal(1, exitCode);
            Assert.Contains("No source files could be succesfully parsed", output);
        }
    }
}
