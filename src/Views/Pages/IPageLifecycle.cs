/*
 * Declares hooks a page receives when navigated to and away from.
 */
namespace SpeedMonitor.Views.Pages;

public interface IPageLifecycle
{
    void OnNavigatedTo();
    void OnNavigatedFrom();
}
