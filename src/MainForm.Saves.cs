// SKELETON (issue 6): to be replaced by the real Saves page.
namespace VelreVex;

partial class MainForm
{
    Control SavesPage() => new Panel();
    string? ProfileDir() => null;
    DateTime? NewestSave() => null;
    void RefreshSaves() { }
}
