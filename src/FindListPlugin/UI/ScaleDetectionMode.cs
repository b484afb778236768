namespace FindListPlugin.UI
{
    /// <summary>
    /// Способ определения масштаба чертежа: вручную на ленте или по двум точкам
    /// </summary>
    public enum ScaleDetectionMode
    {
        Manual,
        Measure
    }
}
