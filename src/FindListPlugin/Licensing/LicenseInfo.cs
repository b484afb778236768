using System;

namespace FindListPlugin.Licensing
{
    /// <summary>
    /// Сохранённая лицензия: ключ (для показа пользователю — скрытый) и дата активации
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Key is masked when returned by GetLicenseInfo and raw when read from the file.
        /// </summary>
        public string Key { get; }
        public DateTime? ActivatedAt { get; }

        public LicenseInfo(string key, DateTime? activatedAt)
        {
            Key = key;
            ActivatedAt = activatedAt;
        }
    }
}
