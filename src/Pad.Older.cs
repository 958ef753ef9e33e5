using System.Runtime.InteropServices;

namespace VelreVex;

/// <summary>Controller reading without a dependency: XInput lives in the Windows install
/// itself, so a one-function P/Invoke and a struct lay-out cover every pad.</summary>
internal static class Pad
{
    public struct State
    {
        public uint packet;
        public ushort buttons;
        public byte lt, rt;
        public short lx, ly, rx, ry;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState(int user, out State s);

    public const ushort Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008,
                        Start = 0x0010, L = 0x0100, R = 0x0200, A = 0x1000, B = 0x2000,
                        X = 0x4000;
    /// <summary>Set while the controller is the input last used.</summary>
    public static bool Active;

    /// <summary>Reads whichever pad is present; false means none is.</summary>
    public static bool Read(out State s)
    {
        s = default;
        try
        {
            for (int user = 0; user < 4; user++)
                if (XInputGetState(user, out s) == 0)
                    return true;
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
        return false;
    }

    /// <summary>D-pad and stick rolled into one mask; the stick needs a real tilt before
    /// it counts.</summary>
    public static ushort Directions(in State s)
    {
        ushort mask = (ushort)(s.buttons & 0x0F);
        if (s.ly > 16000) mask |= Up;
        if (s.ly < -16000) mask |= Down;
        if (s.lx < -16000) mask |= Left;
        if (s.lx > 16000) mask |= Right;
        return mask;
    }
}

/// <summary>Watches the owner form's own mouse button and wheel messages — no OS-wide
/// hooks — and then hands control back to the mouse.</summary>
internal sealed class PadMouseFilter(Form owner, Action useMouse) : IMessageFilter
{
    public bool PreFilterMessage(ref Message m)
    {
        const int LBtnDown = 0x0201, RBtnDown = 0x0204, MBtnDown = 0x0207,
                  Wheel = 0x020A, XBtnDown = 0x020B, HWheel = 0x020E;
        switch (m.Msg)
        {
            case LBtnDown or RBtnDown or MBtnDown or Wheel or XBtnDown or HWheel:
                if (Control.FromChildHandle(m.HWnd)?.FindForm() == owner)
                    useMouse();
                break;
        }
        return false;
    }
}
