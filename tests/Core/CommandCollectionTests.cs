/*
 * Runs shell scripts as process commands grouped in a command collection, and checks ordering,
 * failure handling and cancellation. Shell wraps each script in /bin/sh -c with WaitForExit set,
 * so the script's exit code decides the command's result. These tests need a POSIX shell at
 * /bin/sh.
 */
using System.Diagnostics;
using TwinCAT.Core;
using Xunit;

namespace TF3520.Tests.Core;

public class CommandCollectionTests
{
    static StartProcessCommand Shell(string script) =>
        new StartProcessCommand("/bin/sh", "-c \"" + script + "\"", new CommandContext()) { WaitForExit = true };

    [Fact]
    public void TwoCommandsRunInSequence()
    {
        string file = Path.GetTempFileName();
        try
        {
            StartProcessCommand first = Shell($"echo first >> '{file}'"), second = Shell($"echo second >> '{file}'");
            using var commands = new CommandCollection("two commands", new CommandContext()) { first, second };

            Assert.Equal(CommandResult.Ok, commands.Execute(new ProgressIndicator()));
            // The lines come in this order only if the second command started after the first one
            // had appended its line.
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(file));
            Assert.Equal(CommandResult.Ok, first.ProcessingResult);
            Assert.Equal(CommandResult.Ok, second.ProcessingResult);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData(false, CommandResult.Failed)]
    [InlineData(true, CommandResult.Ok)]
    public void FailingCommandFailsTheCollectionUnlessItsErrorIsIgnored(bool ignore, CommandResult expected)
    {
        StartProcessCommand failing = Shell("exit 3");
        using var commands = new CommandCollection("failing", new CommandContext()) { failing, Shell("exit 0") };
        // IgnoreError decides whether a failed sub-command fails the collection. Either way the
        // exception is recorded, and ThrowOnError throws it only when the error is not ignored.
        commands.CommandError += (s, e) => e.IgnoreError = ignore;

        Assert.Equal(expected, commands.Execute(null));
        Assert.Equal(CommandResult.Failed, failing.ProcessingResult);
        Assert.Contains("'3'", failing.Exception.Message);
        Assert.Single(commands.SubCommandExceptions);
        Assert.Same(ignore ? null : failing.Exception, Record.Exception(commands.ThrowOnError));
    }

    [Fact]
    public async Task CancelEndsTheWaitAndFailsTheCollection()
    {
        StartProcessCommand sleeping = Shell("sleep 3");
        using var commands = new CommandCollection("cancel", new CommandContext()) { sleeping };
        // The token fires after 200 ms against a 3 s sleep; finishing in under 2 s shows the wait
        // was cut short.
        using var cancel = new CancellationTokenSource(200);
        var watch = Stopwatch.StartNew();

        Assert.Equal(CommandResult.Failed, await commands.ExecuteAsync(cancel.Token));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
        Assert.IsAssignableFrom<OperationCanceledException>(sleeping.Exception);
    }
}
