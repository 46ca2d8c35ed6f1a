/*
 * Declares the name and version that every translator exposes.
 */
namespace MivoZo.SDK.Interfaces;

public interface ITranslator
{
    string Name { get; }

    string Version { get; }
}
