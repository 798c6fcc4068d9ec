/*
 * Replaces the plain string content of WPF buttons with an icon, an optional label and a tooltip,
 * and adds icons to matching menu items. Install registers class-wide Loaded handlers, so every
 * Button that loads afterwards passes through Apply. Apply looks up the button's text in Match and
 * rebuilds its content. Menu items are matched by substrings of their header instead. Install must
 * run before the buttons load to affect them.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PhotoAtelier
{
    // Lucide-иконки для кнопок со СТРОКОВЫМ содержимым (Content="...").
    // Сопоставление по точному тексту.
    internal static class LucideIcons
    {
        /// <summary>
        /// Maps an exact button caption to a glyph name, the label shown next to the icon, and the
        /// tooltip and accessible name. An empty label means an icon-only button, and null means
        /// the caption is left untouched. For example, "Имя · А → Я" gives arrow-down-a-z, the
        /// label "Имя · А–Я" and the tooltip "Имя по возрастанию".
        /// </summary>
        private static (string Glyph, string Text, string Tip)? Match(string title)
        {
            switch (title)
            {
                // счётчики
                case "+": return ("plus", "", "Добавить экземпляр");
                // Both the ASCII hyphen and the Unicode minus sign map to the same counter button.
                case "-": case "−": return ("minus", "", "Убрать экземпляр");
                // навигация
                case "←": case "◄": return ("arrow-left", "", "Влево");
                case "→": case "►": return ("arrow-right", "", "Вправо");
                case "▲": return ("arrow-up", "", "Вверх");
                case "▼": return ("arrow-down", "", "Вниз");
                case "⊙": return ("crosshair", "", "По центру");
                // поворот
                case "↻": return ("rotate-cw", "", "Повернуть вид вправо");
                case "↺": return ("rotate-ccw", "", "Повернуть вид влево");
                // The angle stays as a visible label next to the rotation icon, so "↶ 90°" becomes
                // the rotate-ccw glyph followed by "90°".
                case "↶ 90°": return ("rotate-ccw", "90°", "Повернуть фото влево на 90°");
                case "↷ 90°": return ("rotate-cw", "90°", "Повернуть фото вправо на 90°");
                // «назад/вперёд» в мастере масштабирования
                case "← Назад": return ("arrow-left", "Назад", "Назад");
                case "Далее →": return ("arrow-right", "Далее", "Далее");
                // выбор фото в окне печати
                case "← Предыдущая": return ("arrow-left", "Предыдущая", "Предыдущая фотография");
                case "Следующая →": return ("arrow-right", "Следующая", "Следующая фотография");
                // сортировка и вид
                case "Имя · А → Я": return ("arrow-down-a-z", "Имя · А–Я", "Имя по возрастанию");
                case "Имя · Я → А": return ("arrow-up-a-z", "Имя · Я–А", "Имя по убыванию");
                // For these captions the text itself serves as both label and tooltip, so only an
                // icon is put in front of it.
                case "Сначала новые": return ("clock", title, title);
                case "Вписать лист": return ("maximize", title, title);
                // действия
                case "Открыть папку…": return ("folder-open", title, title);
                case "Обновить (F5)": return ("refresh-cw", title, title);
                case "Печатать…": return ("printer", title, title);
                case "Настройки печати…": case "Качество и тип бумаги…": return ("settings-2", title, title);
                case "Сохранить с ЦК": return ("download", title, title);
                case "Сохранить": case "Сохранить пресет": return ("save", title, title);
                case "Штамп": return ("stamp", title, title);
                case "Цветокоррекция": return ("sliders-horizontal", title, title);
                // библиотека пресетов ЦК
                case "+ Добавить": return ("plus", "Добавить", "Добавить ячейку");
                case "Действия": return ("ellipsis", title, title);
                case "Скопировать": return ("copy", title, title);
                case "Вставить": return ("clipboard-paste", title, title);
                // диалоги
                case "Применить ко всем": return ("check", title, title);
                case "Снять выбор": case "Отмена": return ("x", title, title);
                case "OK": case "Создать и применить": return ("check", title, title);
                case "Изменить выбранную": return ("pencil", title, title);
                case "Удалить выбранную": case "Очистить": return ("trash-2", title, title);
                // всё, что начинается с «Сброс»
                default:
                    // Reached only after every exact case fails, so any caption starting with
                    // "Сброс" gets the undo icon and keeps its full text.
                    if (title.StartsWith("Сброс")) return ("undo-2", title, title);
                    return null;
            }
        }

        public static void Apply(Button button)
        {
            // Only string content is handled. After the first pass the content is a panel, so a
            // repeated Loaded event on the same button returns here.
            if (button.Content is not string title) return;
            // Deconstructs the nullable tuple; a caption with no match keeps its original content.
            if (Match(title) is not var (glyph, text, tip)) return;

            // счётчики помечаются тегом
            bool isCounter = title == "+" || title == "−" || title == "–" || title == "-";
            // The tag is set only for captions that passed Match, so of these only "+", "-" and
            // "−" are actually tagged.
            if (isCounter) button.Tag = "counter";

            // «Далее»: текст слева, иконка справа
            if (title == "Далее →")
            {
                // The first column takes the remaining width and the auto-sized column holds the
                // icon. With stretched content alignment, the label sits at the left edge and the
                // arrow at the right.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                var icon = new LucideIcon(glyph, 16);
                Grid.SetColumn(icon, 1);
                grid.Children.Add(icon);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.Content = grid;
                // A tooltip already set in markup is kept, while the automation name is always
                // replaced by the tip.
                if (button.ToolTip == null) button.ToolTip = tip;
                AutomationProperties.SetName(button, tip);
                return;
            }

            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            sp.Children.Add(new LucideIcon(glyph, 16));
            // With an empty label, no text block is added, so the button shows only the icon and
            // its padding shrinks to 4 on every side.
            if (text.Length > 0)
                sp.Children.Add(new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(7, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            else button.Padding = new Thickness(4); // узкая кнопка-только-иконка
            button.Content = sp;
            if (button.ToolTip == null) button.ToolTip = tip;
            // имя для экранных читалок
            AutomationProperties.SetName(button, tip);
        }

        // подключение ко всем кнопкам и пунктам меню при загрузке
        public static void Install()
        {
            // A class handler fires for every Button instance. handledEventsToo lets Apply run
            // even after another handler has marked Loaded as handled.
            EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is Button b) Apply(b);
                }), handledEventsToo: true);
            // This handler omits handledEventsToo, so it runs only for unhandled Loaded events.
            // Items that already have an icon or a non-string header are skipped. The checks run
            // in order, so a header containing both "Удалить" and "Скопировать" gets the trash
            // icon, while "Штамп" must match exactly.
            EventManager.RegisterClassHandler(typeof(MenuItem), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is MenuItem m && m.Icon == null && m.Header is string h)
                        if (h.Contains("Удалить")) m.Icon = new LucideIcon("trash-2", 16);
                        else if (h.Contains("Скопировать")) m.Icon = new LucideIcon("copy", 16);
                        else if (h.Contains("Вставить")) m.Icon = new LucideIcon("clipboard-paste", 16);
                        else if (h.Contains("Переименовать")) m.Icon = new LucideIcon("pencil", 16);
                        else if (h == "Штамп") m.Icon = new LucideIcon("stamp", 16);
                }));
        }
    }
}
