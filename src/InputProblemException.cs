/*
 * An IOException that also records which input caused the problem.
 */
namespace JalveTix;

internal sealed class InputProblemException(string input, string reason) : IOException(reason)
{
    public string Input { get; } = input;
}
