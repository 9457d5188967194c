/*
 * Enumerates the two speed directions, with Down as 0 and Up as 1.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace SpeedMonitor.Widgets.Components;

public enum SpeedDirection
{
    Down = 0,
    Up = 1
}
