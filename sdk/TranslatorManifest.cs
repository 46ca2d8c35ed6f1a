/*
 * Holds a translator package manifest's name, version, assembly and entry point.
 */
namespace MivoZo.SDK.Models;

public class TranslatorManifest
{
    public string? Name { get; set; }

    public string? Version { get; set; }

    public string? Assembly { get; set; }

    public string? EntryPoint { get; set; }
}
