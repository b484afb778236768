using System;

namespace FindListPlugin.Licensing
{
    /// <summary>
    /// Сохранённая лицензия для показа пользователю: скрытый ключ и дата активации
    /// </summary>
    public class LicenseInfo
    {
        public string MaskedKey { get; }
        public DateTime? ActivatedAt { get; }

        public LicenseInfo(string maskedKey, DateTime? activatedAt)
        {
            MaskedKey = maskedKey;
            ActivatedAt = activatedAt;
        }
    }
}
