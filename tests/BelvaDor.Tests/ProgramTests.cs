/*
 * Runs Program.Main with command-line switches and checks the exit codes. Standard error is
 * captured for the update path and the previous writer is restored even if Main throws.
 */
using BelvaDor.Services;
using Xunit;

namespace BelvaDor.Tests;

public class ProgramTests
{
    [Fact]
    public void UpdateHost_EndsWithTheNotInstalledMessageHere()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(1, Program.Main(["--update-host", "5"]));
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.Contains("The Windows host service is not installed.", error.ToString());
    }

    [Fact]
    public void ConfigureInstalledHost_OutsideTheSetupFolder_ExitsTwo() =>
        Assert.Equal(2, Program.Main(["--configure-installed-host"]));
}
