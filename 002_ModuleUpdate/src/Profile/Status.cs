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
}
