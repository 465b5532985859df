using System;

namespace ModuleUpdate
{
    /// <summary>
    /// Запуск сервера обновлений: конфиг из первого аргумента, остановка по вводу строки.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var system = new Core.System();
            system.Start(args.Length > 0 ? args[0] : "config.xml");
            // Ждём строку или конец ввода.
            Console.ReadLine();
            system.Stop();
        }
    }
}
