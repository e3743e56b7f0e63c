/*
 * Named slot whose string value can be read, possibly as null, and written.
 */
namespace Pellenex.Infrastructure.Licensing;

internal interface ITrialSlot
{
    string Name { get; }
    string? Read();
    void Write(string value);
}
