/*
 * The app's side of the UnityCapture DirectShow filter (the filter itself is a device driver from
 * outside). Frames go through named kernel objects that the filter shares: the mutex
 * UnityCapture_Mutx guards the shared memory UnityCapture_Data, which the filter creates once an
 * application opens the camera; the auto-reset event UnityCapture_Want says the filter wants a
 * frame and UnityCapture_Sent tells it one was written. The memory starts with eight 32-bit
 * fields (maxSize, width, height, stride, format, resizemode, mirrormode, timeout) and the pixels
 * follow. Named kernel objects exist only on Windows.
 */
using System.IO.MemoryMappedFiles;

namespace TelsaTix.Media;

internal sealed class UnityCaptureSender
{
    private const int HeaderSize = 8 * sizeof(int);
    /// <summary>How long the filter keeps showing the last frame when no new one comes, in ms.</summary>
    private const int KeepFrameMs = 1000;

    private readonly object _gate = new();
    private Mutex? _mutex;
    private EventWaitHandle? _want;
    private EventWaitHandle? _sent;
    private MemoryMappedFile? _memory;
    private MemoryMappedViewAccessor? _view;
    private long _wantSignals;

    /// <summary>Frames sent at a moment when the filter had asked for one.</summary>
    public long WantSignals => Interlocked.Read(ref _wantSignals);

    /// <summary>Creates or opens the mutex and events; false when that fails. Opening twice is harmless.</summary>
    public bool Open()
    {
        lock (_gate)
        {
            if (_mutex != null) return true;
            try
            {
                _mutex = new Mutex(false, "UnityCapture_Mutx");
                _want = new EventWaitHandle(false, EventResetMode.AutoReset, "UnityCapture_Want");
                _sent = new EventWaitHandle(false, EventResetMode.AutoReset, "UnityCapture_Sent");
                return true;
            }
            catch (Exception ex)
            {
                App.Log("UnityCapture", ex.ToString());
                CloseLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Writes one bottom-up RGBA frame for the filter. False while no application has the camera
    /// open (the shared memory does not exist yet), when the frame is larger than the memory holds,
    /// or when the filter keeps the mutex too long.
    /// </summary>
    public unsafe bool SendFrame(ReadOnlySpan<byte> rgba, int width, int height, bool resize, bool mirror)
    {
        lock (_gate)
        {
            if (_mutex == null || _want == null || _sent == null) return false;
            if (_view == null)
            {
                try
                {
                    _memory = MemoryMappedFile.OpenExisting("UnityCapture_Data", MemoryMappedFileRights.ReadWrite);
                    _view = _memory.CreateViewAccessor();
                }
                catch (FileNotFoundException)
                {
                    _memory?.Dispose();
                    _memory = null;
                    return false;
                }
            }
            int size = width * height * 4;
            if (rgba.Length < size) return false;
            try
            {
                if (!_mutex.WaitOne(100)) return false;
            }
            catch (AbandonedMutexException) { }
            byte* memory = null;
            try
            {
                _view.SafeMemoryMappedViewHandle.AcquirePointer(ref memory);
                int* header = (int*)(memory + _view.PointerOffset);
                if (size > header[0] || HeaderSize + (long)size > _view.Capacity) return false;
                header[1] = width;
                header[2] = height;
                header[3] = width;
                header[4] = 0;
                header[5] = resize ? 1 : 0;
                header[6] = mirror ? 1 : 0;
                header[7] = KeepFrameMs;
                rgba[..size].CopyTo(new Span<byte>((byte*)header + HeaderSize, size));
            }
            finally
            {
                if (memory != null) _view.SafeMemoryMappedViewHandle.ReleasePointer();
                _mutex.ReleaseMutex();
            }
            if (_want.WaitOne(0)) Interlocked.Increment(ref _wantSignals);
            _sent.Set();
            return true;
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            CloseLocked();
        }
    }

    private void CloseLocked()
    {
        _view?.Dispose();
        _memory?.Dispose();
        _mutex?.Dispose();
        _want?.Dispose();
        _sent?.Dispose();
        _view = null;
        _memory = null;
        _mutex = null;
        _want = null;
        _sent = null;
    }
}
