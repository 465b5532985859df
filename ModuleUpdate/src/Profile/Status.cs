using System.ComponentModel;

namespace ModuleUpdate.Profile
{
    /// <summary>
    /// Status values with display names; Profile compares against Status_ constants, which are
    /// separate from this enum.
    /// </summary>
    public enum Status
    {
        [Description("Неустойчиво")]
        Unstable = 0,
        [Description("Синхронизировано")]
        Sync = 1,
        [Description("Подготовка")]
        Prepare = 2,
        [Description("Готов к обновлению")]
        Ready = 3
    }

    /// <summary>
    /// Значения статуса в виде чисел, с которыми сравнивается поле статуса профиля и клиента.
    /// </summary>
    public static class Status_
    {
        public const int Unstable = (int)Status.Unstable;
        public const int Sync = (int)Status.Sync;
        public const int Prepare = (int)Status.Prepare;
        public const int Ready = (int)Status.Ready;
    }
}
