/*
 * Base class for feature view models that run one cancellable background operation at a time and
 * track its status, progress and result. RunCommand creates a cancellation source, calls the
 * subclass's RunOperationAsync and turns its progress reports into the bound properties, and it
 * also forwards each report as a ProgressUpdatedMessage. It ends with a localized complete,
 * cancelled or error message. CancelCommand cancels the current run's token. The class also caches
 * the tenant and global-site broadcasts it receives and passes them to subclass hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.ViewModels;

public abstract partial class FeatureViewModelBase : ObservableRecipient
{
    /// <summary>
    /// Exists only while a run is in progress; a null value makes CancelCommand do nothing between
    /// runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly ILogger<FeatureViewModelBase> _logger;

    /// <summary>
    /// Changing this re-evaluates CancelCommand, so Cancel is enabled only while an operation runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _progressValue;

    [ObservableProperty]
    private bool _isIndeterminate;

    protected IReadOnlyList<SiteInfo> GlobalSites { get; private set; } = [];

    protected FeatureViewModelBase(ILogger<FeatureViewModelBase> logger)
    {
        _logger = logger;
        RunCommand = new AsyncRelayCommand(ExecuteAsync, () => !IsRunning);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsRunning);
        // Activating registers the message handlers in OnActivated.
        IsActive = true;
    }

    public IAsyncRelayCommand RunCommand { get; }
    public RelayCommand CancelCommand { get; }

    protected abstract Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress);

    private async Task ExecuteAsync()
    {
        _cts = new CancellationTokenSource();
        IsRunning = true;
        StatusMessage = string.Empty;
        ProgressValue = 0;
        IsIndeterminate = false;

        try
        {
            // Progress captures the synchronization context it is created on, so reports from
            // background work update bound properties on that context.
            var progress = new Progress<OperationProgress>(p =>
            {
                if (p.IsIndeterminate)
                    IsIndeterminate = true;
                else
                {
                    IsIndeterminate = false;
                    // Converts to a whole percentage: 3 of 4 gives 75, and a Total of 0 gives 0
                    // instead of dividing by zero.
                    ProgressValue = p.Total > 0 ? (int)(100.0 * p.Current / p.Total) : 0;
                }
                StatusMessage = p.Message;
                WeakReferenceMessenger.Default.Send(new ProgressUpdatedMessage(p));
            });

            await RunOperationAsync(_cts.Token, progress);
            StatusMessage = TranslationSource.Instance["status.complete"];
            ProgressValue = 100;
            IsIndeterminate = false;
        }
        catch (OperationCanceledException)
        {
            // Subclasses signal cancellation by letting OperationCanceledException escape, for
            // example from ct.ThrowIfCancellationRequested.
            StatusMessage = TranslationSource.Instance["status.cancelled"];
            IsIndeterminate = false;
            _logger.LogInformation("Operation cancelled by user.");
        }
        catch (Exception ex)
        {
            StatusMessage = $"{TranslationSource.Instance["err.generic"]} {ex.Message}";
            IsIndeterminate = false;
            _logger.LogError(ex, "Operation failed.");
        }
        finally
        {
            // The source is disposed and cleared after the run so a late Cancel cannot reach a
            // disposed token.
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    protected override void OnActivated()
    {
        // The cast uses the recipient argument rather than capturing this, so the weak-reference
        // messenger can still collect the view model.
        Messenger.Register<TenantSwitchedMessage>(this, (r, m) =>
            ((FeatureViewModelBase)r).OnTenantSwitched(m.Value));

        Messenger.Register<GlobalSitesChangedMessage>(this, (r, m) =>
            ((FeatureViewModelBase)r).OnGlobalSitesReceived(m.Value));
    }

    protected virtual void OnTenantSwitched(TenantProfile profile) { }

    private void OnGlobalSitesReceived(IReadOnlyList<SiteInfo> sites)
    {
        // Stored before the hook runs, so overrides can read either the parameter or GlobalSites.
        GlobalSites = sites;
        OnGlobalSitesChanged(sites);
    }

    protected virtual void OnGlobalSitesChanged(IReadOnlyList<SiteInfo> sites) { }
}
