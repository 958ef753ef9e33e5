// SKELETON (issue 4): to be replaced by the real Setup page.
namespace VelreVex;

/// <summary>The files and folders one build takes.</summary>
record Inputs(string Base, string Update, string Dlc, string Keys, string Target, string Firmware);

partial class MainForm
{
    Control SetupPage() => new Panel();
    string? CheckInputs() => null;
}
