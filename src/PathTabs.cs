/*
 * Forwards every call to PathWindow so other plugins can register a tab and fill it with headers,
 * lines and buttons.
 */
using System;

namespace LanneRix;

/// <summary>
/// Thin public hook so another plugin can add a tab to the shop window without depending on
/// this plugin's GUI internals. The delegate is used to draw the tab and can use
/// PathTabs.Header / PathTabs.Line / PathTabs.Button to fill it.
/// </summary>
public static class PathTabs
{
    /// <summary>
    /// Header, Line and Button act on the current tab, so they belong inside the draw delegate
    /// given here, while Refresh is the call meant for use outside it.
    /// </summary>
    public static void Register(string name, Action draw) => PathWindow.AddTab(name, draw);

    /// <summary>Section header within the current tab.</summary>
    public static void Header(string text) => PathWindow.Header(text);

    /// <summary>Plain text line within the current tab.</summary>
    public static void Line(string text) => PathWindow.Line(text);

    /// <summary>Button within the current tab.</summary>
    public static void Button(string text, Action onClick) => PathWindow.AddButton(text, onClick);

    /// <summary>Force a repaint from outside a button click.</summary>
    public static void Refresh() => PathWindow.MarkDirty();
}
