// SKELETON (issue 7): to be replaced by the real Update and Feedback pages.
namespace VelreVex;

partial class MainForm
{
    Control UpdatePage() => new Panel();
    Control FeedbackPage() => new Panel();
}
