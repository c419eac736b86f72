// Заглушка программы «Карта учета» (карта учета.exe). Настоящая программа учета - хост, которому служит обновлятор,
// в этот репозиторий она не входит. Заглушка печатает полученные аргументы, дописывает их одной строкой
// в журнал card-app.log в своем каталоге и завершается.
using System;
using System.IO;

namespace EstateCardUpd.Stubs
{
    /// <summary>
    /// Заглушка программы карты учета.
    /// </summary>
    static class CardApp
    {
        /// <summary>
        /// Печатает аргументы и дописывает их одной строкой в журнал.
        /// </summary>
        static void Main(string[] args)
        {
            var line = string.Join(" ", args);
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card-app.log"), line + Environment.NewLine);
        }
    }
}
