using System;
using System.Windows.Forms;

namespace EstateCardUpd
{
    /// <summary>
    /// Точка входа обновлятора.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Обновлятор, которым управляет диалог прогресса.
        /// </summary>
        internal static Updater Updater;

        /// <summary>
        /// Запускает обновление: первый аргумент - адрес обновления, остальные - базовые каталоги.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The first argument is required, and running with no arguments throws before any
            // window opens.
            Updater = new Updater(args[0]);
            // Base directories are optional, so with one argument the list stays empty.
            for (int i = 1; i < args.Length; i++)
                Updater.BaseDirs.Add(args[i]);

            Application.Run(new UpdaterForm());
        }
    }
}
