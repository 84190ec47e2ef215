namespace FssSEDO.Crypt.Adapter
{
    /// <summary>
    /// Клиент, хранящий результаты выполнения операций
    /// </summary>
    class ClientEx
    {
        #region -- Данные --
        /// <summary>
        /// Текст ошибки выполнения операции
        /// </summary>
        public string Error = "";

        /// <summary>
        /// Результат представленный в XML
        /// </summary>
        public string ResultXml = "";
        /// <summary>
        /// Cleared along with the other fields, but neither set nor read by the adapter.
        /// </summary>
        public string ResponseXml = "";
        #endregion -- Данные --

        #region -- Подпрограммы --

        /// <summary>
        /// Очищает внутренние переменные класса
        /// </summary>
        public void Clear()
        {
            // Empty strings rather than null keep Length and ToCharArray callable in GetError and
            // GetResult.
            Error = "";
            ResultXml = "";
            ResponseXml = "";
        }

        #endregion -- Подпрограммы --
    }
}
