/*
 * Processor architectures, with Undefined holding the zero default value.
 */
namespace Proxy.Domain.Model
{
    public enum ArchitectureEnum
    {
        Undefined = 0,
        x86 = 1,
        x64 = 2
    }
}
