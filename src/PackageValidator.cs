/*
 * Checks that a package file is a zip archive with a well-formed translator plugin inside, then
 * loads that plugin to prove it works. Validate extracts the archive into a fresh temp folder. It
 * then checks the manifest fields and the translator and dependencies folders. It passes the
 * resolved assembly path and entry point to ValidateAssembly, which loads them in a throwaway
 * collectible load context. Every step prints a ✓ or ❌ line to the console. Any exception ends
 * validation as a failure, and the temp folder is removed whatever the outcome.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using MivoZo.SDK.Interfaces;
using MivoZo.SDK.Models;

namespace MivoZo.Tools.Validators;

public class PackageValidator
{
    /// <summary>
    /// Returns true only when every check passes. Each failed check prints its reason and returns
    /// false at once, so only the first problem is reported. Exceptions, including those thrown by
    /// ValidateAssembly, are caught below and also become false.
    /// </summary>
    public bool Validate(string packagePath)
    {
        Console.WriteLine();
        Console.WriteLine("Validating package...");
        Console.WriteLine();

        if (!File.Exists(packagePath))
        {
            Console.WriteLine("❌ Package not found");
            return false;
        }

        // The GUID suffix gives each run its own extraction folder, so repeated or parallel runs
        // never share files.
        var tempFolder =
            Path.Combine(
                Path.GetTempPath(),
                $"galvaria_validate_{Guid.NewGuid()}");

        Directory.CreateDirectory(tempFolder);

        try
        {
            // An archive that cannot be read as a zip throws here and is reported by the catch
            // block.
            ZipFile.ExtractToDirectory(
                packagePath,
                tempFolder);

            Console.WriteLine(
                "✓ Package is a valid solmelia package");

            var manifestPath =
                Path.Combine(
                    tempFolder,
                    "manifest.json");

            if (!File.Exists(manifestPath))
            {
                Console.WriteLine(
                    "❌ Missing manifest.json");

                return false;
            }

            Console.WriteLine(
                "✓ Manifest exists");

            // Case-insensitive matching lets JSON keys such as "entryPoint" bind to EntryPoint. A
            // manifest whose content is the JSON literal null deserializes to null, which the next
            // check catches.
            var manifest =
                JsonSerializer.Deserialize<TranslatorManifest>(
                    File.ReadAllText(manifestPath),
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

            if (manifest == null)
            {
                Console.WriteLine("❌ Invalid manifest");
                return false;
            }

            // Name, Version, Assembly and EntryPoint are all required and are checked in that
            // order.
            if (string.IsNullOrWhiteSpace(
                    manifest.Name))
            {
                Console.WriteLine(
                    "❌ Missing translator name");

                return false;
            }

            if (string.IsNullOrWhiteSpace(
                    manifest.Version))
            {
                Console.WriteLine(
                    "❌ Missing translator version");

                return false;
            }

            if (string.IsNullOrWhiteSpace(
                    manifest.Assembly))
            {
                Console.WriteLine(
                    "❌ Missing assembly information in manifest");

                return false;
            }

            if (string.IsNullOrWhiteSpace(
                    manifest.EntryPoint))
            {
                Console.WriteLine(
                    "❌ Missing entryPoint information in manifest");

                return false;
            }

            Console.WriteLine(
                $"✓ Translator: {manifest.Name}");

            Console.WriteLine(
                $"✓ Version: {manifest.Version}");

            Console.WriteLine(
                $"✓ Assembly: {manifest.Assembly}");

            Console.WriteLine(
                $"✓ EntryPoint: {manifest.EntryPoint}");

            var translatorFolder =
                Path.Combine(
                    tempFolder,
                    "translator");

            if (!Directory.Exists(translatorFolder))
            {
                Console.WriteLine(
                    "❌ Missing translator folder");

                return false;
            }

            // GetFullPath collapses ".." segments, so the containment check sees the real
            // location. For example, "../manifest.json" resolves to tempFolder/manifest.json,
            // which lies outside translator and is rejected. An absolute manifest.Assembly makes
            // Path.Combine discard translatorFolder, and the same check rejects it too.
            var assemblyPath =
                Path.GetFullPath(
                    Path.Combine(
                        translatorFolder,
                        manifest.Assembly));

            if (!IsWithinFolder(translatorFolder, assemblyPath))
            {
                Console.WriteLine(
                    $"❌ Invalid assembly path: {manifest.Assembly}");

                return false;
            }

            if (!File.Exists(assemblyPath))
            {
                Console.WriteLine(
                    $"❌ Missing assembly: {manifest.Assembly}");

                return false;
            }

            Console.WriteLine(
                "✓ Assembly exists");

            var dependenciesFolder =
                Path.Combine(
                    tempFolder,
                    "dependencies");

            // The dependencies folder is optional and is only listed here. Its files are used
            // later by the Resolving handler in ValidateAssembly.
            if (Directory.Exists(
                    dependenciesFolder))
            {
                var dependencies =
                    Directory.GetFiles(
                        dependenciesFolder,
                        "*.dll",
                        SearchOption.AllDirectories);

                Console.WriteLine(
                    $"✓ Dependencies: {dependencies.Length}");

                foreach (var dependency in dependencies)
                {
                    Console.WriteLine(
                        $"  ✓ {Path.GetRelativePath(dependenciesFolder, dependency)}");
                }
            }
            else
            {
                Console.WriteLine(
                    "✓ Dependencies: none");
            }

            // ------------------------------------------------------------------
            // LOAD ASSEMBLY IN ISOLATED CONTEXT
            // ------------------------------------------------------------------

            ValidateAssembly(
                assemblyPath,
                dependenciesFolder,
                manifest.EntryPoint);

            Console.WriteLine();
            Console.WriteLine(
                "Package is valid");

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine(
                "❌ Validation failed: " +
                ex.Message);

            return false;
        }
        finally
        {
            // Cleanup is best effort: a failed delete is ignored, so it never changes the result
            // already returned.
            if (Directory.Exists(tempFolder))
            {
                try
                {
                    Directory.Delete(
                        tempFolder,
                        true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// A separator is appended to the root so that a sibling folder sharing the prefix does not
    /// count as inside it. For example, ".../translator2/a.dll" does not start with
    /// ".../translator/". The comparison ignores case only on Windows.
    /// </summary>
    private static bool IsWithinFolder(
        string folder,
        string path)
    {
        var root = Path.GetFullPath(folder);

        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }

        return Path.GetFullPath(path).StartsWith(
            root,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
    }

    // ----------------------------------------------------------------------
    // VALIDATE ASSEMBLY
    // ----------------------------------------------------------------------

    private static void ValidateAssembly(
        string assemblyPath,
        string dependenciesFolder,
        string entryPoint)
    {
        // Being collectible lets this context be unloaded in the finally block once the checks
        // finish. The unique name keeps separate runs apart.
        var context =
            new AssemblyLoadContext(
                $"validator_{Guid.NewGuid()}",
                isCollectible: true);

        try
        {
            // The handler first tries dependencies/<Name>.dll. If that file is absent and the
            // folder exists, it searches all subfolders and takes the first file with that name.
            // When nothing is found it returns null, so resolution fails and the load or type use
            // that needed the dependency throws.
            context.Resolving +=
                (_, assemblyName) =>
                {
                    var dependencyPath =
                        Path.Combine(
                            dependenciesFolder,
                            $"{assemblyName.Name}.dll");

                    if (!File.Exists(dependencyPath) &&
                        Directory.Exists(dependenciesFolder))
                    {
                        dependencyPath =
                            Directory.GetFiles(
                                dependenciesFolder,
                                $"{assemblyName.Name}.dll",
                                SearchOption.AllDirectories)
                            .FirstOrDefault() ?? dependencyPath;
                    }

                    // The name comes from the plugin's own references, so the resolved path must
                    // still lie inside the dependencies folder before it is loaded.
                    if (IsWithinFolder(dependenciesFolder, dependencyPath) &&
                        File.Exists(dependencyPath))
                    {
                        return context.LoadFromAssemblyPath(dependencyPath);
                    }

                    return null;
                };

            var assembly =
                context.LoadFromAssemblyPath(
                    assemblyPath);

            Console.WriteLine(
                "✓ Assembly loaded");

            // GetType expects the full type name including namespace, and returns null rather than
            // throwing when the name is not found.
            var type =
                assembly.GetType(entryPoint);

            if (type == null)
            {
                throw new Exception(
                    "Entry point not found: " +
                    entryPoint);
            }

            Console.WriteLine(
                "✓ Entry point exists");

            // The check is against the tool's own ITranslator type, so it holds only when the
            // plugin's reference resolves to that same type.
            if (!typeof(ITranslator).IsAssignableFrom(type))
            {
                throw new Exception(
                    "Entry point does not implement ITranslator");
            }

            Console.WriteLine(
                "✓ Implements ITranslator");

            // This runs the plugin's constructor, which needs to be parameterless, and any
            // exception it throws propagates to Validate. The "as" cast yields null instead of
            // throwing.
            var instance =
                Activator.CreateInstance(
                    type) as ITranslator;

            if (instance == null)
            {
                throw new Exception(
                    "Could not create translator");
            }

            Console.WriteLine(
                "✓ Translator can be instantiated");

            // Reading Name and Version runs plugin code as well, so a throwing getter also fails
            // validation.
            Console.WriteLine(
                $"✓ Translator: {instance.Name}");

            Console.WriteLine(
                $"✓ Version: {instance.Version}");
        }
        finally
        {
            // Unloading happens even when a check throws. The collect, wait-for-finalizers,
            // collect sequence lets the unloaded context's objects be reclaimed before Validate's
            // finally tries to delete the extracted files.
            context.Unload();

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
