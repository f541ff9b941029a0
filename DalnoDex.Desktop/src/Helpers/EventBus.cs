using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DalnoDex.Desktop.Helpers;

/// <summary>타입 기반 메시지 브로커 (Catel MVVM의 EventAggregator 대체).
/// 게시자는 구독자 타입을 모른다. 느슨한 결합.</summary>
public class EventBus
{
    private readonly ConcurrentDictionary<Type, List<Delegate>> _handlers = new();

    // T에 관한 핸들러(Action<T>) 등록.
    public void Subscribe<T>(Action<T> handler)
    {
        var list = _handlers.GetOrAdd(typeof(T), _ => new List<Delegate>());
        // ConcurrentDictionary guards only the map, so each per-type list needs its own lock.
        lock (list) list.Add(handler);
    }

    public void Unsubscribe<T>(Action<T> handler)
    {
        if (!_handlers.TryGetValue(typeof(T), out var list)) return;
        lock (list) list.Remove(handler);
    }

    // T 객체를 등록된 모든 핸들러에 동기 전달 (새 스레드 없음).
    public void Publish<T>(T message)
    {
        // Handlers are found by the exact static T. A message published as a base type never
        // reaches handlers registered for a derived type.
        if (!_handlers.TryGetValue(typeof(T), out var list)) return;
        Delegate[] snapshot;
        // Handlers run on a copy, so they may subscribe or unsubscribe during Publish. One removed
        // mid-publish still gets this message.
        lock (list) snapshot = list.ToArray();
        foreach (var h in snapshot) ((Action<T>)h)(message);
    }
}
