using System.Collections.Generic;
using ModuleClient.Core;

namespace ModuleClient.Profile
{
    /// <summary>
    /// One watched directory, its file patterns, and where the results go.
    /// </summary>
    public class Mask
    {
        /// <summary>
        /// Папка, в которой надо проверить обновление.
        /// </summary>
        public string Directory;

        /// <summary>
        /// Куда сохранить результат обновления.
        /// Если OutDor == null апдейт будет сохранен в основную директорию.
        /// </summary>
        public string OutDirectory;

        /// <summary>
        /// Список масок для проверки обновления.
        /// </summary>
        public List<string> MaskCollection = new List<string>();

        /// <summary>
        /// Возвращает признак: является ли путь по маске папкой.
        /// </summary>
        /// <returns>Является ли путь папкой.
        /// </returns>
        public static bool IsFolder(string mask)
        {
            // Any asterisk counts. A name such as "a*.txt" is reported as a folder.
            int ret = mask.IndexOf('*');
            if (ret == -1) return false;
            return true;
        }
    }
}
