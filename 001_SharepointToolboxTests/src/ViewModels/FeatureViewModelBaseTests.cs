/*
 * Unit tests for the run lifecycle of FeatureViewModelBase, driven through a small subclass whose
 * operation body each test supplies as a delegate. Each test starts the operation through
 * RunCommand.ExecuteAsync and then checks IsRunning, ProgressValue, StatusMessage and whether
 * RunCommand can execute. Tests that need to look at the view model mid-run keep the operation
 * open with a TaskCompletionSource and release it afterwards. Culture is pinned in the cancel test
 * because its assertion matches English text.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SharepointToolbox.Core.Models;
using SharepointToolbox.ViewModels;

namespace SharepointToolbox.Tests.ViewModels;

[Trait("Category", "Unit")]
public class FeatureViewModelBaseTests
{
    /// <summary>
    /// Test double whose RunOperationAsync runs whatever OperationFunc holds, so one class covers
    /// waiting, reporting, cancelling and throwing operations.
    /// </summary>
    private class TestViewModel : FeatureViewModelBase
    {
        public TestViewModel() : base(NullLogger<FeatureViewModelBase>.Instance) { }

        public Func<CancellationToken, IProgress<OperationProgress>, Task>? OperationFunc { get; set; }

        /// <summary>
        /// With no delegate set, the null-conditional call yields null and the coalesce substitutes
        /// a completed task, so a run finishes at once.
        /// </summary>
        protected override Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress) =>
            OperationFunc?.Invoke(ct, progress) ?? Task.CompletedTask;
    }

    [Fact]
    public async Task IsRunning_IsTrueWhileOperationExecutes_ThenFalseAfterCompletion()
    {
        var vm = new TestViewModel();
        // The operation awaits this source, so it stays running until the test calls SetResult.
        var tcs = new TaskCompletionSource<bool>();
        var wasRunningDuringOperation = false;

        vm.OperationFunc = async (ct, p) =>
        {
            wasRunningDuringOperation = vm.IsRunning;
            await tcs.Task;
        };

        var runTask = vm.RunCommand.ExecuteAsync(null);
        // Gives the started operation time to record IsRunning before the assertion reads the
        // captured value.
        await Task.Delay(10);

        Assert.True(wasRunningDuringOperation);

        tcs.SetResult(true);
        await runTask;

        Assert.False(vm.IsRunning);
    }

    [Fact]
    public async Task ProgressValue_AndStatusMessage_UpdateViaIProgress()
    {
        var vm = new TestViewModel();
        (int, string)? seen = null;
        vm.OperationFunc = async (ct, progress) =>
        {
            // Reports 50 of 100 with a message, which the base is expected to map onto
            // ProgressValue and StatusMessage.
            progress.Report(new OperationProgress(50, 100, "halfway"));
            // Progress reports are delivered asynchronously, and a successful run then forces 100
            // percent, so the report is read while the operation is still running.
            for (var i = 0; i < 100 && vm.ProgressValue != 50; i++) await Task.Delay(10);
            // If the wait loop ran out without seeing 50, the captured pair differs and the
            // assertion fails.
            seen = (vm.ProgressValue, vm.StatusMessage);
        };

        await vm.RunCommand.ExecuteAsync(null);

        Assert.Equal((50, "halfway"), seen);
    }

    [Fact]
    public async Task CancelCommand_DuringOperation_SetsStatusMessageToCancelled()
    {
        // The assertion looks for the English word "cancel", so the UI culture is forced to
        // English and restored in the finally block for later tests.
        var prev = System.Globalization.CultureInfo.CurrentUICulture;
        System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en");
        try
        {
            var vm = new TestViewModel();
            var started = new TaskCompletionSource<bool>();

            vm.OperationFunc = async (ct, p) =>
            {
                started.SetResult(true);
                // Cancelling the token makes this delay throw an OperationCanceledException, which
                // is the path the cancel handling must take.
                await Task.Delay(5000, ct);
            };

            var runTask = vm.RunCommand.ExecuteAsync(null);
            // Waiting for the start signal makes the cancel hit a running operation instead of
            // racing its start.
            await started.Task;

            vm.CancelCommand.Execute(null);
            await runTask;

            Assert.Contains("cancel", vm.StatusMessage, StringComparison.OrdinalIgnoreCase);
            Assert.False(vm.IsRunning);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentUICulture = prev;
        }
    }

    [Fact]
    public async Task OperationCanceledException_IsCaughtGracefully_IsRunningBecomesFalse()
    {
        var vm = new TestViewModel();
        // The lambda is not async, so the exception is thrown directly from RunOperationAsync;
        // awaiting the command must still complete and leave IsRunning false.
        vm.OperationFunc = (ct, p) => throw new OperationCanceledException();

        await vm.RunCommand.ExecuteAsync(null);

        Assert.False(vm.IsRunning);
    }

    [Fact]
    public async Task ExceptionDuringOperation_SetsStatusMessageToErrorText_IsRunningBecomesFalse()
    {
        var vm = new TestViewModel();
        // The exception message is expected to reach StatusMessage, matched case-insensitively.
        vm.OperationFunc = (ct, p) => throw new InvalidOperationException("test error");

        await vm.RunCommand.ExecuteAsync(null);

        Assert.False(vm.IsRunning);
        Assert.Contains("test error", vm.StatusMessage, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task RunCommand_CannotBeInvoked_WhileIsRunning()
    {
        var vm = new TestViewModel();
        var tcs = new TaskCompletionSource<bool>();
        vm.OperationFunc = async (ct, p) => await tcs.Task;

        var runTask = vm.RunCommand.ExecuteAsync(null);
        await Task.Delay(10);

        // CanExecute is queried through the ICommand interface, the same view a bound button uses.
        Assert.False(((System.Windows.Input.ICommand)vm.RunCommand).CanExecute(null));

        tcs.SetResult(true);
        await runTask;

        Assert.True(((System.Windows.Input.ICommand)vm.RunCommand).CanExecute(null));
    }
}
