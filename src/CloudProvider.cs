/*
 * Lists three cloud providers, each with a fixed numeric value.
 */
namespace GaldeLio.Core;

public enum CloudProvider
{
    Azure = 0,
    Aws = 1,
    Gcp = 2,
}
