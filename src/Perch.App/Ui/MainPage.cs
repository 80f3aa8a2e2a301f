/*
 * The pages of the main window, in sidebar order; the tray and the controller open it at one.
 */
namespace Perch.App.Ui;

/// <summary>A page of the main window.</summary>
public enum MainPage
{
    Home,
    Agents,
    Pill,
    Voice,
    About,
}
