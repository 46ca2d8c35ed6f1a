/*
 * Validates one package zip, exiting 0 on success and 1 otherwise.
 */
using MivoZo.Tools.Validators;

if (args.Length != 1)
{
    Console.WriteLine(
        "Usage: MivoZo.Tools <package.zip>");

    return 1;
}

return new PackageValidator().Validate(args[0]) ? 0 : 1;
