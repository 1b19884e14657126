/*
 * Stand-in for the VirtualizeCode attribute of the ArmDot.Client package, an obfuscator's marker
 * that NuGet does not serve here. It only marks classes and methods; nothing reads it.
 */
namespace ArmDot.Client;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
public sealed class VirtualizeCodeAttribute : Attribute
{
}
