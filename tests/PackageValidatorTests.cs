/*
 * Tests PackageValidator against zip packages built on disk for each test. Two assemblies are
 * compiled in memory once: Greeting.dll holds an ITranslator base class, and Sample.dll holds an
 * entry class deriving from it plus a plain class. Package lays out manifest.json,
 * translator/Sample.dll and a dependencies folder holding Greeting.dll, then zips them. Rejection
 * tests capture console output and look for the reason printed after a cross mark.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using MivoZo.Tools.Validators;
using Xunit;

namespace MivoZo.Tools.Tests;

public class PackageValidatorTests : IDisposable
{
    // The translator's base class lives in Greeting.dll, which only dependencies/ holds.
    private static readonly byte[] Dependency =
        Compile(
            "Greeting",
            "namespace Greeting; public class Base : MivoZo.SDK.Interfaces.ITranslator " +
            "{ public string Name => \"Sample\"; public string Version => \"1.0\"; }");

    /// <summary>
    /// Sample.dll is compiled against the Dependency image, so it refers to Greeting.Base without
    /// containing it.
    /// </summary>
    private static readonly byte[] Translator =
        Compile(
            "Sample",
            "namespace Sample; public class Entry : Greeting.Base { } public class Plain { }",
            MetadataReference.CreateFromImage(Dependency));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// which Dispose removes with all its contents.
    /// </summary>
    private readonly string folder =
        Directory.CreateTempSubdirectory().FullName;

    public void Dispose() =>
        Directory.Delete(folder, true);

    [Fact]
    public void PackageWithTranslatorAndDependencyIsValid()
    {
        Assert.True(new PackageValidator().Validate(Package(Manifest())));
        // Placing Greeting.dll under dependencies/lib checks that a nested dependency folder
        // passes as well.
        Assert.True(new PackageValidator().Validate(Package(Manifest(), dependencies: "dependencies/lib")));
    }

    [Theory]
    [InlineData("Missing translator name", "name", null)]
    [InlineData("Missing translator version", "version", null)]
    [InlineData("Missing assembly information", "assembly", null)]
    [InlineData("Missing entryPoint information", "entryPoint", null)]
    [InlineData("Invalid assembly path", "assembly", "../dependencies/Greeting.dll", "entryPoint", "Greeting.Base")]
    [InlineData("Missing assembly: Missing.dll", "assembly", "Missing.dll")]
    [InlineData("Validation failed: Entry point not found", "entryPoint", "Sample.Missing")]
    [InlineData("Validation failed: Entry point does not implement ITranslator", "entryPoint", "Sample.Plain")]
    public void ManifestThatDoesNotFitTheTranslatorIsRejected(
        string reason,
        params string?[] changes)
    {
        AssertRejected(Package(Manifest(changes)), reason);
    }

    [Fact]
    public void PackageWithoutItsPartsIsRejected()
    {
        var notZip = Path.Combine(folder, "text.zip");
        File.WriteAllText(notZip, "not a zip");

        // This path is never created, unlike notZip, which exists but holds plain text.
        AssertRejected(Path.Combine(folder, "none.zip"), "Package not found");
        AssertRejected(notZip, "Validation failed");
        AssertRejected(Package(null), "Missing manifest.json");
        AssertRejected(Package(Manifest(), withTranslator: false), "Missing translator folder");
    }

    private static void AssertRejected(
        string packagePath,
        string reason)
    {
        var output = new StringWriter();
        // Console output is redirected to the writer so the printed reason can be read back.
        Console.SetOut(output);

        Assert.False(new PackageValidator().Validate(packagePath));
        // Contains also matches a prefix, so "Validation failed" fits a longer message such as
        // "Validation failed: Entry point not found".
        Assert.Contains("❌ " + reason, output.ToString());
    }

    // Each pair of changes names a key and its new value; a null value removes the key.
    private static string Manifest(
        params string?[] changes)
    {
        var manifest = new Dictionary<string, string>
        {
            ["name"] = "Sample",
            ["version"] = "1.0",
            ["assembly"] = "Sample.dll",
            ["entryPoint"] = "Sample.Entry"
        };

        // Changes must come in pairs. For example, ("assembly", null) removes assembly and leaves
        // three keys, while ("entryPoint", "Sample.Plain") replaces that value.
        for (var i = 0; i < changes.Length; i += 2)
        {
            manifest.Remove(changes[i]!);

            if (changes[i + 1] != null)
            {
                manifest[changes[i]!] = changes[i + 1]!;
            }
        }

        return JsonSerializer.Serialize(manifest);
    }

    private string Package(
        string? manifest,
        bool withTranslator = true,
        string dependencies = "dependencies")
    {
        // A new GUID folder keeps apart several packages built within one test.
        var content = Path.Combine(folder, Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(content, dependencies));
        File.WriteAllBytes(Path.Combine(content, dependencies, "Greeting.dll"), Dependency);

        if (withTranslator)
        {
            Directory.CreateDirectory(Path.Combine(content, "translator"));
            File.WriteAllBytes(Path.Combine(content, "translator", "Sample.dll"), Translator);
        }

        if (manifest != null)
        {
            File.WriteAllText(Path.Combine(content, "manifest.json"), manifest);
        }

        // The zip is written beside the content folder rather than inside it, so it does not pack
        // itself.
        ZipFile.CreateFromDirectory(content, content + ".zip");

        return content + ".zip";
    }

    private static byte[] Compile(
        string name,
        string source,
        params MetadataReference[] references)
    {
        // References come from the runtime's trusted platform assemblies list, which lets the
        // Greeting source name ITranslator without any extra reference.
        var platform =
            ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
                .Split(Path.PathSeparator)
                .Select(path => MetadataReference.CreateFromFile(path));

        var compilation =
            CSharpCompilation.Create(
                name,
                [CSharpSyntaxTree.ParseText(source)],
                platform.Concat(references),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        using var image = new MemoryStream();
        var result = compilation.Emit(image);
        // Compiler diagnostics become the failure message, so a source that does not compile shows
        // its errors.
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));

        return image.ToArray();
    }
}
