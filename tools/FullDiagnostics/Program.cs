using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

// Usage (from the checkout): dotnet build stubs/Stubs.csproj && dotnet run --project tools/FullDiagnostics > all.log
// then python3 ../shared/gaps all.log groups the errors.
string root = Directory.GetCurrentDirectory();
while (!File.Exists(Path.Combine(root, "Solvedex.sln")))
{
    root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("Run it inside the checkout.");
}

string stubs = Path.Combine(root, "stubs", "bin", "Debug", "net10.0");
var options = new CSharpParseOptions(LanguageVersion.CSharp10);
var trees = Directory.GetDirectories(root, "0*_*")
    .Select(part => Path.Combine(part, "src"))
    .Where(Directory.Exists)
    .SelectMany(src => Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
    .AsParallel()
    .Select(path => CSharpSyntaxTree.ParseText(File.ReadAllText(path), options, path))
    .ToList();
var references = Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location), "*.dll")
    .Concat(Directory.GetFiles(stubs, "*.dll"))
    .Concat(Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Where(path => Path.GetFileName(path).StartsWith("Newtonsoft.") || Path.GetFileName(path).StartsWith("SharpGLTF.")))
    .Where(path => { try { System.Reflection.AssemblyName.GetAssemblyName(path); return true; } catch (BadImageFormatException) { return false; } })
    .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path));
var compilation = CSharpCompilation.Create(
    "Assembly-CSharp", trees, references,
    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true, concurrentBuild: true));
foreach (Diagnostic diagnostic in compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error))
{
    FileLinePositionSpan span = diagnostic.Location.GetLineSpan();
    Console.WriteLine($"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1}): error {diagnostic.Id}: {diagnostic.GetMessage()}");
}
