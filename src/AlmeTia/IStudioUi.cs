/*
 * Lets a session report title, status and progress, close the window, and await info or error
 * dialogs.
 */
using System.Threading.Tasks;

namespace AlmeTia;

// Everything StudioSession needs from the UI.
interface IStudioUi
{
    bool IsClosed { get; }
    void SetTitle(string title);
    void SetStatus(string text);
    void SetProgress(double? percent);
    void CloseWindow();
    Task ShowInfo(string message, string title);
    Task ShowError(string message, string title);
}
