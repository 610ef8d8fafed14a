/*
 * Compiles C# mod source files into a DLL, driven by a JSON instructions file whose path is the
 * single command-line argument. Main reads the listed sources, loads the referenced assemblies and
 * parses each file as C# 7.3. When RejectShadyCode is set, it runs ScanTree on every parsed tree
 * before compiling. Error diagnostics from compiling and from emitting are formatted by
 * AppendDiagnostic into one message. The process exit code is 1 on any failure and 0 on success.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using ModModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BribeVel
{
    public class Program
    {
        /// <summary>
        /// Prints the message and returns the exit code, so callers can write "return Error(...)"
        /// straight out of Main.
        /// </summary>
        private static int Error(string message, int exitCode = 1)
        {
            Console.WriteLine(message);
            return exitCode;
        }

        /// <summary>
        /// Prints only a message that is not blank, so a bare Success() prints nothing and returns
        /// 0.
        /// </summary>
        private static int Success(string? message = null, int exitCode = 0)
        {
            if (string.IsNullOrWhiteSpace(message) is false)
                Console.WriteLine(message);

            return exitCode;
        }

        public static int Main(string[] args)
        {
            // Exactly one argument is accepted, and it is the path to the instructions file.
            if(args is null || args.Length != 1)
            {
                return Error("Invalid argument count");
            }

            string configFileName = args[0];

            if (File.Exists(configFileName) is false)
                return Error("Could not find mod instructions file at " + configFileName);

            var instructionsResult = JsonConvert.DeserializeObject<ModCompileInstructions>(File.ReadAllText(configFileName));

            List<string> code = new();

            // Because of a build error that can occur for some reason if the file exists, we want to make sure it doesn't
            if(File.Exists(instructionsResult.OutputFileName))
            {
                // The old output is removed before anything is compiled, so a failed run leaves no
                // DLL at that path.
                File.Delete(instructionsResult.OutputFileName);
            }

            Console.WriteLine("Compiling \"{0}\"...", instructionsResult.MainClass);

            foreach (string codePath in instructionsResult.Paths)
            {
                // Paths that do not exist are skipped without any message. A missing file only
                // fails the build if every path is missing and the tree count check below catches
                // it.
                if(File.Exists(codePath))
                {
                    var data = File.ReadAllText(codePath);

                    code.Add(data);
                }
            }

            // Get any needed assembly references
            var referenceAssemblies = new List<MetadataReference>();
            foreach (string assemblyUri in instructionsResult.AssemblyReferenceLocations)
            {
                try
                {
                    // The first reference that cannot be loaded stops the whole run with its
                    // exception message.
                    var portableRef = MetadataReference.CreateFromFile(assemblyUri);
                    referenceAssemblies.Add(portableRef);
                }
                catch(Exception e)
                {
                    return Error("Assembly referencing error: " + e.Message);
                }
            }

            List<SyntaxTree> trees = new();
            // Sources are parsed as C# 7.3, so newer syntax shows up as error diagnostics in the
            // compile step.
            CSharpParseOptions parserOptions = new(LanguageVersion.CSharp7_3, DocumentationMode.Parse);

            foreach (string toCompile in code)
            {
                // An exception thrown by ScanTree lands in this catch, so a rejected identifier is
                // reported as "Parsing error: ..." with exit code 1.
                try
                {
                    var parsed = CSharpSyntaxTree.ParseText(toCompile, parserOptions);

                    if (instructionsResult.RejectShadyCode)
                    {
                        ScanTree(parsed);
                    }

                    trees.Add(parsed);
                }
                catch(Exception e)
                {
                    return Error("Parsing error: " + e.Message);
                }
            }

            if(trees.Count == 0)
            {
                return Error("No source files could be succesfully parsed");
            }

            var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release, platform: Platform.AnyCpu);
            // A fresh GUID makes every compiled assembly name unique across runs.
            var randomAssemblyName = Guid.NewGuid();
            CSharpCompilation compilation = CSharpCompilation.Create(randomAssemblyName.ToString().Normalize(), trees, referenceAssemblies, compilationOptions);

            // See if errors are in initial compilation
            var compDiags = compilation.GetDiagnostics();
            var builder = new StringBuilder();

            // Only errors are collected; warnings never block the build.
            foreach (var diag in compDiags)
            {
                if (diag.Severity == DiagnosticSeverity.Error)
                {
                    AppendDiagnostic(builder, diag);
                }
            }

            if(builder.Length > 0)
            {
                return Error(builder.ToString());
            }

            using FileStream dllStream = new FileStream(instructionsResult.OutputFileName, FileMode.Create);
            // Emit writes the DLL straight into the output file.
            var emitResult = compilation.Emit(dllStream);

            if(emitResult.Success)
            {
                return Success();
            }
            else
            {
                // Delete the file as it is unusable
                dllStream.Dispose();
                // The stream is disposed first so its handle is released before the delete. The
                // later disposal by the using declaration has no further effect.
                File.Delete(instructionsResult.OutputFileName);

                builder.Clear();

                var diagnostics = emitResult.Diagnostics;
                foreach (var diag in diagnostics)
                {
                    if (diag.Severity == DiagnosticSeverity.Error)
                    {
                        AppendDiagnostic(builder, diag);
                    }
                }

                return Error(builder.ToString());
            }
        }

        /// <summary>
        /// Rejects a tree on the first extern alias or on any listed identifier, throwing an
        /// exception that names it.
        /// </summary>
        private static void ScanTree(SyntaxTree tree)
        {
            var root = tree.GetRoot();
            var descendants = root.DescendantNodes();

            var externAliases = descendants.OfType<ExternAliasDirectiveSyntax>();

            if (externAliases.Any())
            {
                throw new Exception("External code is not allowed");
            }

            var identifiers = descendants.OfType<IdentifierNameSyntax>();

            // Matching is on plain identifier text wherever it occurs. For example,
            // "System.Diagnostics.Process" is rejected at "Diagnostics", and so is a user variable
            // named File.
            foreach (var identifier in identifiers)
            {
                string identifierText = identifier.Identifier.ValueText;

                switch (identifierText)
                {
                    case "ReadFile":
                    case "Assembly":
                    case "File":
                    case "FromFile":
                    case "LoadFile":
                    case "Http":
                    case "Quit":
                    case "FileStream":
                    case "InteropServices":
                    case "Application":
                    case "Diagnostics":
                    case "GetType":
                    case "GetTypes":
                    case "Module":
                    case "Activator":
                    case "AppDomain":
                        {
                            throw new Exception(identifierText + " is not allowed as an identifier");
                        }
                }
            }
        }

        /// <summary>
        /// Appends one line for a diagnostic: the file when it is known, then the message and the
        /// start position.
        /// </summary>
        private static void AppendDiagnostic(StringBuilder sb, Diagnostic diag)
        {
            var lineSpan = diag.Location.GetMappedLineSpan();
            var startPosition = lineSpan.StartLinePosition;

            // ParseText was called without a path, so trees normally have an empty FilePath and
            // the "in ..." prefix is skipped. "UNKNOWN FILE" appears only for diagnostics that
            // have no source tree.
            string sourceFile = diag.Location.SourceTree is not null ? diag.Location.SourceTree.FilePath : "UNKNOWN FILE";

            if (string.IsNullOrWhiteSpace(sourceFile) is false)
            {
                sb.Append("in ");
                sb.Append(sourceFile);
                sb.Append(", ");
            }

            sb.Append(diag.GetMessage());
            sb.Append(" at ");
            // LinePosition prints as zero-based "line,character", so a failure on the first
            // character of the file reads "at 0,0".
            sb.Append(startPosition);
            sb.AppendLine();
        }
    }
}
