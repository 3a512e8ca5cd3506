using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Types the phone's text into the focused window as Unicode key events, so no keyboard layout
/// stands in the way.
/// </summary>
internal static class Injector
{
    internal const int InputMouse = 0, InputKeyboard = 1;
    private const uint KeyUp = 0x0002, Unicode = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public IntPtr Extra; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyInput { public ushort Key, Scan; public uint Flags, Time; public IntPtr Extra; }

    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Input { public int Type; public InputUnion U; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    // True when every key event of the text went out; empty text sends nothing and is false.
    public static bool Inject(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var inputs = new List<Input>();
        foreach (char c in text)
        {
            inputs.Add(Key(c, Unicode));
            inputs.Add(Key(c, Unicode | KeyUp));
        }
        return Send(inputs.ToArray());
    }

    private static Input Key(char c, uint flags)
    {
        var input = new Input { Type = InputKeyboard };
        input.U.Key = new KeyInput { Key = 0, Scan = c, Flags = flags };
        return input;
    }

    internal static bool Send(Input[] inputs)
    {
        try { return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) == inputs.Length; }
        catch { return false; }
    }
}
