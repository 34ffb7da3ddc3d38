/*
 * Timer count direction, and what closing or minimizing the window does.
 */
namespace MultiTimer
{
    public enum TimerDirection { Up, Down }

    public enum CloseAndMinimizeAction { Close, Minimize, TrayIcon };
}
