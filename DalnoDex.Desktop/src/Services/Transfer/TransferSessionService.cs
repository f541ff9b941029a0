/*
 * Counts live transfer sessions and raises SessionStarted when the count goes from 0 to 1 and
 * SessionEnded when it returns to 0. Sessions built by CreateSession receive this instance and
 * report their begin and end through the Notify methods. Interlocked keeps the count consistent
 * across threads.
 */
using System;
using System.Threading;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.Services.Transfer;

public sealed class TransferSessionService
{
    private readonly TransportRegistry _registry;
    private readonly SettingService _settingService;
    private readonly LogService _log;
    private int _activeSessionCount;

    public TransferSessionService(TransportRegistry registry, SettingService settingService, LogService log)
    {
        _registry = registry;
        _settingService = settingService;
        _log = log;
    }

    public bool IsSessionActive => Volatile.Read(ref _activeSessionCount) > 0;
    public event Action? SessionStarted;
    public event Action? SessionEnded;

    public ITransferSession CreateSession()
    {
        return new TransferSession(_registry, _settingService, _log, this);
    }

    internal void NotifySessionBegan()
    {
        int count = Interlocked.Increment(ref _activeSessionCount);
        // Only the first concurrent session raises SessionStarted; later ones just add to the
        // count.
        if (count == 1)
        {
            SessionStarted?.Invoke();
        }
    }

    internal void NotifySessionEnded()
    {
        int count = Interlocked.Decrement(ref _activeSessionCount);
        // An end without a matching begin would leave the count below zero. It is reset to 0 and
        // still raises SessionEnded.
        if (count < 0)
        {
            Interlocked.Exchange(ref _activeSessionCount, 0);
            count = 0;
        }

        if (count == 0)
        {
            SessionEnded?.Invoke();
        }
    }
}
