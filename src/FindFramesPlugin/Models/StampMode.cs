namespace FindFramesPlugin.Models
{
    /// <summary>
    /// Режим работы со штампами: добавить новые таблицы или заполнить найденные
    /// </summary>
    public enum StampMode
    {
        Add,
        Edit
    }
}
