/*
 * The overlay's labels: written in Russian, shown in English unless the game's locale is Russian.
 * Also the spell-row rules: which keys are spells and how a spell name is shortened.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrigadeDps;

internal static class UiText
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["BRIGADE DPS · НАСТРОЙКИ"] = "BRIGADE DPS · SETTINGS",
        ["Изменения применяются и сохраняются сразу"] = "Changes apply and save at once",
        ["Сбросить положение"] = "Reset position",
        ["Готово"] = "Done",
        ["Мод включён"] = "Mod enabled",
        ["Показывать окно"] = "Show window",
        ["Строки заклинаний"] = "Spell rows",
        ["Иконки заклинаний"] = "Spell icons",
        ["Названия заклинаний"] = "Spell names",
        ["Названия по первым буквам"] = "Abbreviate names",
        ["Статистика босса"] = "Boss statistics",
        ["Итоги босса после смерти (с)"] = "Boss results hold (s)",
        ["На экране результатов"] = "On results screen",
        ["В одиночной игре"] = "In solo play",
        ["Закрепить окно"] = "Lock window",
        ["Рост по горизонтали"] = "Horizontal growth",
        ["Рост по вертикали"] = "Vertical growth",
        ["Вправо"] = "Right",
        ["Влево"] = "Left",
        ["Вниз"] = "Down",
        ["Вверх"] = "Up",
        ["Масштаб"] = "Scale",
        ["Непрозрачность"] = "Opacity",
        ["Предел высоты"] = "Height limit",
        ["Заклинаний на игрока"] = "Spells per player",
        ["УВС команды и заклинаний"] = "Team and spell DPS",
        ["Как в игре"] = "As in game",
        ["За интервал"] = "Per interval",
        ["Окно УВС (задаёт хост)"] = "DPS window (host sets)",
        ["с"] = "s",
        ["Показать / скрыть"] = "Show / hide",
        ["Открыть настройки"] = "Open settings",
        ["Нажми клавишу…"] = "Press a key…",
        ["Таблица двигается за верхнюю строку, настройки — за заголовок.\n" +
            "Как в игре: УВС с получения спелла; у игрока — сумма спеллов.\n" +
            "УВС босса — среднее за всю его жизнь (хост 1.0.2+). Alt освобождает курсор.\n" +
            "Игровые значения требуют хоста 0.1.10+; без данных показано —."] =
            "Drag the table by its top row, the settings by the caption.\n" +
            "As in game: DPS since the spell was taken; a player's is the sum of spells.\n" +
            "Boss DPS is the average over its whole life (host 1.0.2+). Alt frees the cursor.\n" +
            "Game values need host 0.1.10+; — means no data.",
        ["ВКЛ"] = "ON",
        ["ВЫКЛ"] = "OFF",
        ["БОСС · БОЙ"] = "BOSS · FIGHT",
        ["БОСС · ИТОГ"] = "BOSS · RESULT",
        ["КОМАНДА"] = "TEAM",
        ["Ожидание хоста с Brigade DPS 0.1.2…"] = "Waiting for a host with Brigade DPS 0.1.2…",
        ["Урон ещё не нанесён"] = "No damage dealt yet",
        ["Игрок"] = "Player",
        ["УВС"] = "DPS",
        ["УРОН"] = "DAMAGE",
        ["ЗАХВАТ"] = "CAPTURE",
        ["ОХОТА"] = "HUNT",
        ["СТАТУИ"] = "STATUES",
        ["ПРИПАСЫ"] = "STOCK",
        ["ЗАГОН"] = "HERDING",
        ["ЗАКАЗЫ"] = "ORDERS",
        ["СФЕРЫ"] = "PUSH",
        ["ОЧИСТКА"] = "CLEAN",
        ["ЖЕРТВА"] = "SACRIFICE",
        ["ВКЛАД"] = "SCORE",
        ["ошибок"] = "errors",
    };

    /// <summary>
    /// The Russian label for a "ru" locale, else its English text, else the text unchanged.
    /// </summary>
    internal static string Translate(string text, string locale) =>
        locale != null && locale.StartsWith("ru") ? text
        : English.TryGetValue(text, out var english) ? english : text;

    internal static bool Has(string text) => English.ContainsKey(text);

    /// <summary>
    /// Spell keys are the game's spells (0 and up); explosion, tornado and misc are negative.
    /// </summary>
    internal static bool IsSpell(int spell) => spell >= 0;

    /// <summary>
    /// "" when names are off; the first letter of each word (split on spaces and hyphens) when
    /// abbreviating; else the name.
    /// </summary>
    internal static string SpellLabel(string name, bool showNames, bool abbreviate) =>
        !showNames ? ""
        : abbreviate ? string.Concat(name.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]))
        : name;
}
