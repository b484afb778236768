namespace FindListPlugin.Licensing
{
    /// <summary>
    /// Результат активации: успех и сообщение сервера
    /// </summary>
    public class LicenseActivationResult
    {
        /// <summary>
        /// Message is shown to the user whether activation succeeded or failed.
        /// </summary>
        public bool Success { get; }
        public string Message { get; }

        public LicenseActivationResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }
}
