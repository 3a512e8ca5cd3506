/*
 * Turns trackpad messages into mouse input sent through Injector.Send. A nonzero dx or dy becomes
 * one relative move first, and then an act of "click" or "right" sends a press and release of that
 * button; any other act sends no click.
 */
using System;

/// <summary>
/// The phone's trackpad: moves the pointer by the finger's distance, and Klick / Rechtsklick.
/// </summary>
internal static class Pointer
{
    private const uint Move = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010;

    public static void Apply(int dx, int dy, string act)
    {
        if (dx != 0 || dy != 0) Injector.Send(new[] { Mouse(dx, dy, Move) });
        if (act == "click") Injector.Send(new[] { Mouse(0, 0, LeftDown), Mouse(0, 0, LeftUp) });
        else if (act == "right") Injector.Send(new[] { Mouse(0, 0, RightDown), Mouse(0, 0, RightUp) });
    }

    private static Injector.Input Mouse(int dx, int dy, uint flags)
    {
        var input = new Injector.Input { Type = Injector.InputMouse };
        input.U.Mouse = new Injector.MouseInput { Dx = dx, Dy = dy, Flags = flags };
        return input;
    }
}
