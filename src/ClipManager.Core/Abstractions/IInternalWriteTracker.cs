/*
 * Expect records content hashes that IsExpected can later recognize.
 */
namespace ClipManager.Core.Abstractions;

public interface IInternalWriteTracker
{
    void Expect(string contentHash);
    bool IsExpected(string contentHash);
}
