/*
 * Polls up to four XInput controllers and turns their d-pad and left stick into one set of
 * direction bits. A message filter watches the owner window's mouse button and wheel messages and
 * calls a supplied callback so the mouse can take over again. Active is the shared flag for which
 * device drives the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelreVex;

/// <summary>
/// Reads game controllers through XInput: d-pad, stick and face buttons.
/// A mouse press on the window hands control back to the mouse.
/// </summary>
static class Pad
{
    /// <summary>
    /// Sequential layout mirrors the native XInput state record field by field so the out parameter
    /// is filled directly; reordering or retyping a field would misread it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct State
    {
        public uint packet;
        public ushort buttons;
        public byte lt, rt;
        public short lx, ly, rx, ry;
    }

    public const ushort Up = 1, Down = 2, Left = 4, Right = 8;
    public const ushort Start = 16, L = 256, R = 512, A = 4096, B = 8192, X = 16384;

    // True while a controller is the thing driving the window; a mouse only
    // reclaims it through PadMouseFilter.
    public static bool Active;

    [DllImport("xinput1_4.dll")]
    static extern int XInputGetState(int user, out State s);

    // Reads the first connected controller; false when there is none.
    public static bool Read(out State s)
    {
        // s must be assigned before the try, because the catch paths also return and an out
        // parameter has to be set on every path.
        s = new State();
        try
        {
            // Slots 0 to 3 are tried in order and a result of 0 means connected, so with two pads
            // the lower slot wins.
            for (int user = 0; user < 4; user++)
                if (XInputGetState(user, out s) == 0) return true;
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return false;
    }

    // Directions as buttons, the stick included.
    public static ushort Directions(in State s)
    {
        ushort d = (ushort)(s.buttons & (Up | Down | Left | Right));
        // The stick counts only past 16000 of its short range, so a resting or drifting stick adds
        // nothing; ly 20000 with lx -3000 adds Up alone, OR'd onto any d-pad bits.
        if (s.ly > 16000) d |= Up;
        if (s.ly < -16000) d |= Down;
        if (s.lx < -16000) d |= Left;
        if (s.lx > 16000) d |= Right;
        return d;
    }
}

/// <summary>
/// Watches mouse presses on the owner window. A press landing on one of its
/// own controls is unmistakably the mouse, and hands control back to it.
/// </summary>
sealed class PadMouseFilter(Form owner, Action useMouse) : IMessageFilter
{
    public bool PreFilterMessage(ref Message m)
    {
        // Only messages whose window belongs to the owner form count; returning false lets every
        // message still reach its control.
        if (m.Msg is 0x0201 or 0x0204 or 0x0207 or 0x020A or 0x020B or 0x020E
            && Control.FromChildHandle(m.HWnd)?.FindForm() == owner)
            useMouse();
        return false;
    }
}
