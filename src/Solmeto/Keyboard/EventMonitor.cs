using System.Threading;
using ManagedCommon;
using Common.UI;
using Solmeto.Utilities;
using System.Windows.Threading;

namespace Solmeto.Keyboard;

/// <summary>
/// This class allows reacting to PowerToy keyboard events that don't depend on a particular window
/// being in focus. This can be used to launch applications or open windows more quickly than by clicking
/// UI elements.
/// </summary>
internal sealed class EventMonitor
{
    public EventMonitor(Dispatcher dispatcher, CancellationToken exitToken)
    {
        // The dispatcher runs StartOCRSession for each signal; exitToken ends the wait.
        NativeEventWaiter.WaitForEventLoop(Constants.ShowSolmetoSharedEvent(), StartOCRSession, dispatcher, exitToken);
    }

    // start Solmeto OCR session (if it's not been started already)
    public void StartOCRSession()
    {
        // Skipping when an overlay exists keeps a repeated shortcut from opening a second set.
        if (!Utilities.WindowUtilities.IsOCROverlayCreated())
        {
            Utilities.WindowUtilities.LaunchOCROverlayOnEveryScreen();
        }
    }


}
