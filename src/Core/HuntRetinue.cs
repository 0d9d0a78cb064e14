using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    //  мелкие враги свиты босса: «Префаб:Количество:Уровень[:Здоровье]», через запятую/точку с запятой.
    //  Количество — сколько заспавнить, потолок 10 за раз на запись и 20 на всю свиту; Уровень — звёздочки моба.
    //  Здоровье — необязательное, без него 1; ограничено диапазоном 0.1…50.
    public sealed class HuntRetinue
    {
        public const int MaxCount = 10;
        public const int MaxTotal = 20;

        public string Prefab = "";
        public int Count;
        public int Level = 1;                 // 1…10
        public double Health = 1.0;

        //  разбор конфига; битые записи попадают в warnings дословно и пропускаются.
        public static List<HuntRetinue> Parse(string text, List<string> warnings)
        {
            var list = new List<HuntRetinue>();
            int total = 0;
            // Both commas and semicolons separate records, so a prefab or health value can never
            // contain either character.
            foreach (var raw in (text ?? "").Split(new[] { ',', ';' }))
            {
                var rec = raw.Trim();
                if (rec == "") continue;
                var f = rec.Split(':');
                double hp = 1.0;
                int count, level;
                // A record needs three or four colon-separated fields; NumberStyles.None rejects
                // signs, so "-1" for count or level fails here and is reported instead of clamped.
                if (f.Length < 3 || f.Length > 4 || f[0].Trim() == ""
                    || !int.TryParse(f[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count)
                    || !int.TryParse(f[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out level)
                    || (f.Length == 4 && !double.TryParse(f[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hp)))
                {
                    warnings?.Add("Retinue: запись «" + rec + "» не разобрана (нужно Префаб:Число:Уровень[:Здоровье]) — пропущена");
                    continue;
                }
                // Example: "Troll:15:2" keeps only 10; a zero count passes parsing but is then
                // dropped without a warning.
                count = Math.Min(count, MaxCount);              // больше 10 за раз — избыток отрезан внутри записи
                if (count < 1) continue;
                // With 12 already taken, a record of 10 is skipped but a later record of 8 still
                // fits, so the order of records decides which ones survive.
                if (total + count > MaxTotal)                   // запись, не влезающая в общий потолок, пропускается целиком
                {
                    warnings?.Add(string.Format("Retinue: больше {0} существ — запись «{1}» пропущена", MaxTotal, rec));
                    continue;
                }
                total += count;
                list.Add(new HuntRetinue
                {
                    Prefab = f[0].Trim(),
                    Count = count,
                    Level = Math.Max(1, Math.Min(MaxCount, level)),
                    Health = Math.Max(0.1, Math.Min(50.0, hp))
                });
            }
            return list;
        }
    }
}
