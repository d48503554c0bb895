namespace NVR.Onvif;

/// <summary>
/// Subscribes to a camera's ONVIF event service and raises <see cref="MotionDetected"/> on the
/// IsMotion false-to-true edge. Runs a background pull loop; the caller controls it through
/// <see cref="Start"/> and <see cref="Stop"/>.
/// </summary>
public class OnvifMotionMonitor : IDisposable
{
    /// <summary>
    /// Replaced only when no client is passed; an injected client is shared and never disposed
    /// here.
    /// </summary>
    private readonly OnvifSoapClient _client;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Carried across re-subscriptions, so a motion that is already active when a new subscription
    /// starts raises no second alert.
    /// </summary>
    private bool _lastKnownMotion;

    private static readonly TimeSpan PullTimeout  = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RetryDelay   = TimeSpan.FromSeconds(15);

    public event EventHandler? MotionDetected;

    public OnvifMotionMonitor(OnvifSoapClient? client = null)
        => _client = client ?? new OnvifSoapClient();

    /// <summary>Starts monitoring. Cancels any previous loop first.</summary>
    public void Start(string eventsServiceUrl, string username, string password)
    {
        Stop();
        _cts = new CancellationTokenSource();
        // Fire-and-forget: the loop's task is discarded, so any exception escaping RunAsync goes
        // unobserved.
        _ = RunAsync(eventsServiceUrl, username, password, _cts.Token);
    }

    /// <summary>
    /// Outer loop re-creates the subscription after any failure, empty address or the four-minute
    /// deadline, until the token is cancelled.
    /// </summary>
    private async Task RunAsync(string eventsServiceUrl, string username, string password, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string? subscriptionAddress = null;

            // Step 1 — create a pull-point subscription.
            try
            {
                subscriptionAddress = await _client.CreatePullPointSubscriptionAsync(
                    eventsServiceUrl, username, password, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // Any other failure, including authentication errors, waits 15 seconds and retries
                // indefinitely.
                await DelaySafe(RetryDelay, ct);
                continue;
            }

            // A response without a subscription address is treated like a failure and retried
            // after the delay.
            if (string.IsNullOrWhiteSpace(subscriptionAddress))
            {
                await DelaySafe(RetryDelay, ct);
                continue;
            }

            // Step 2 — pull messages until the subscription dies, we cancel, or it expires.
            // Create a new subscription well before PT5M is up.
            var subscriptionDeadline = DateTimeOffset.UtcNow.AddMinutes(4);

            // Four minutes leaves a one-minute margin before the PT5M termination time requested
            // in the subscription.
            while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < subscriptionDeadline)
            {
                List<OnvifMotionState> states;
                try
                {
                    states = await _client.PullMessagesAsync(subscriptionAddress, username, password,
                        PullTimeout, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // Subscription may have expired or the camera rebooted — re-subscribe.
                    break;
                }

                // Sorting by camera timestamp keeps the edge detection correct when a batch
                // arrives out of order.
                foreach (var state in states.OrderBy(s => s.Timestamp))
                {
                    // A batch that arrives after Stop or a restart belongs to a loop that has ended.
                    if (ct.IsCancellationRequested)
                        return;

                    // Only the false-to-true edge raises the event; repeated true states do not.
                    if (state.IsMotion && !_lastKnownMotion)
                        MotionDetected?.Invoke(this, EventArgs.Empty);

                    _lastKnownMotion = state.IsMotion;
                }
            }
        }
    }

    /// <summary>
    /// Swallows only cancellation, so a cancelled delay returns normally and the loop's condition
    /// ends it.
    /// </summary>
    private static async Task DelaySafe(TimeSpan delay, CancellationToken ct)
    {
        try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { }
    }

    /// <summary>Stops the background loop and clears the last-known motion state.</summary>
    public void Stop()
    {
        // Stop is called from Start too, so a running loop is cancelled before its source is
        // replaced.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _lastKnownMotion = false;
    }

    public void Dispose() => Stop();
}
