/*
 * Lock-free single-entry flag: TryEnter atomically flips 0 to 1 and fails if already 1; Exit
 * resets unconditionally.
 */
using System.Threading;

namespace ScreenRecorder.Updates;

/// <summary>Атомарная блокировка проверки/установки; не использует состояние одного окна.</summary>
public sealed class UpdateOperationGate
{
    private int _active;

    public bool TryEnter() => Interlocked.CompareExchange(ref _active, 1, 0) == 0;
    public void Exit() => Interlocked.Exchange(ref _active, 0);
}
