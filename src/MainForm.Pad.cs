// SKELETON (issue 8): to be replaced by the real pad navigation.
namespace VelreVex;

partial class MainForm
{
    Control? PadFocus() => null;
    void PadMarkSidebar() { }
    void PadInMenu(ushort pressed) { }
    void PadInPage(ushort pressed) { }
    void PadInSidebar(ushort pressed) { }
}
