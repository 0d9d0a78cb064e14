/*
 * Maps grades to stored codes and Russian display names. Common has no code: Code gives an empty
 * string, and Parse turns empty, null or unknown text back into Common, so Common round-trips.
 */
namespace LanneRix.Core
{
    /// <summary>Качество изделий: коды и названия.</summary>
    public static class Grades
    {
        public static string Code(Grade grade)
        {
            switch (grade)
            {
                case Grade.Masterpiece: return "masterpiece";
                case Grade.Fine: return "fine";
                case Grade.Good: return "good";
                default: return "";
            }
        }

        public static Grade Parse(string code)
        {
            // Exact, case-sensitive match on the lowercase codes that Code writes.
            switch (code)
            {
                case "good": return Grade.Good;
                case "fine": return Grade.Fine;
                case "masterpiece": return Grade.Masterpiece;
                default: return Grade.Common;
            }
        }

        public static string Name(Grade grade)
        {
            switch (grade)
            {
                case Grade.Masterpiece: return "Шедевр";
                case Grade.Fine: return "Отменное";
                case Grade.Good: return "Добротное";
                default: return "Обычное";
            }
        }
    }
}
