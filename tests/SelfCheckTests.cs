/*
 * Runs the launcher's built-in self-check and expects exit code 0.
 */
using Xunit;

namespace JalveTix.Tests;

public class SelfCheckTests
{
    [Fact]
    public void BuiltInChecksPass() => Assert.Equal(0, Program.Main(["--self-check"]));
}
