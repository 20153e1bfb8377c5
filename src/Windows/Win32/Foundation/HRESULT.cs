/*
 * The COM result code as the interop structs pass it: a 32-bit value whose sign bit marks failure.
 */
using global::System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

internal readonly struct HRESULT
{
    internal readonly int Value;

    internal HRESULT(int value) => Value = value;

    public static explicit operator HRESULT(int value) => new(value);

    internal bool Failed => Value < 0;

    internal bool Succeeded => Value >= 0;

    /// <summary>
    /// A Media Foundation failure becomes a COMException carrying the same HResult, which is what
    /// the callers compare against (MF_E_NOTACCEPTING and the like).
    /// </summary>
    internal HRESULT ThrowOnFailure()
    {
        Marshal.ThrowExceptionForHR(Value);
        return this;
    }

    public override string ToString() => $"0x{Value:X8}";
}
