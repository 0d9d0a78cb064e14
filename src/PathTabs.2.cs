using System;

namespace LanneRix
{
    /// <summary>
    /// Публичный интерфейс для регистрации вкладок и их содержимого в окне «Путь» <see cref="PathWindow"/>.
    /// </summary>
    public static class PathTabs
    {
        /// <summary>
        /// Every method here passes its arguments to PathWindow unchanged and adds no checks of its
        /// own, so null or repeated names and actions reach PathWindow as given.
        /// </summary>
        public static void Register(string name, Action draw)
        {
            PathWindow.AddTab(name, draw);
        }

        public static void Header(string text)
        {
            PathWindow.Header(text);
        }

        public static void Line(string text)
        {
            PathWindow.Line(text);
        }

        public static void Button(string text, Action onClick)
        {
            PathWindow.AddButton(text, onClick);
        }

        /// <summary>
        /// Явно попросить окно перерисовать контент.
        /// </summary>
        public static void Refresh()
        {
            PathWindow.MarkDirty();
        }
    }
}
